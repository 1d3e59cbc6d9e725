using System.Net.Http;
using Dorvalix.Plugins.Klarna.Api;
using Dorvalix.Plugins.Klarna.Api.Wire;
using Dorvalix.Plugins.Klarna.Callbacks;
using Dorvalix.Plugins.Klarna.Configuration;
using Dorvalix.Plugins.Klarna.Payments;
using Dorvalix.Sdk;
using Dorvalix.Sdk.Base;
using Dorvalix.Sdk.Plugins.Endpoints;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Http;
using Dorvalix.Sdk.Plugins.Payment;
using Dorvalix.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dorvalix.Plugins.Klarna;

/// <summary>
/// Pays an order through Klarna's hosted payment page.
///
/// A charge is a Klarna payments session carrying the order, followed by a hosted-payment
/// session (Klarna's own page, shown in the customer's browser). The outcome is asked of Klarna
/// rather than remembered; Klarna's status callbacks are served through the plugin's endpoints.
///
/// A refund names the order that was charged and the amount to pay back. It is refused when the
/// currency differs, when the amount is more than is left to refund, or when Klarna does not
/// recognise the order.
///
/// Cancelling disables a hosted page that has not reached an end yet.
///
/// The account is single-currency: only the currency of the configured market is accepted.
/// </summary>
public sealed class KlarnaPaymentPlugin : PaymentGatewayBase, IPaymentCancelPlugin, IPluginEndpoints
{
    // From Klarna's documentation: the refund id is at most 64 printable ASCII characters.
    private const int MaxRefundIdLength = 64;

    private readonly KlarnaSettings _settings;
    private readonly KlarnaApiClient _api;
    private readonly KlarnaPaymentRecords _records;
    private readonly KlarnaStatusCallbackHandler _callbacks;

    public KlarnaPaymentPlugin(
        IConfiguration configuration,
        ILogger<KlarnaPaymentPlugin> logger,
        IHttpClientFactory clients,
        IPluginStore store)
        : this(configuration, logger, clients, store, TimeProvider.System, apiOrigin: null) { }

    /// <summary>
    /// Lets a caller inside the assembly supply the clock and the API origin; a null origin falls
    /// back to the one derived from the configured market's region and environment.
    /// </summary>
    internal KlarnaPaymentPlugin(
        IConfiguration configuration,
        ILogger<KlarnaPaymentPlugin> logger,
        IHttpClientFactory clients,
        IPluginStore store,
        TimeProvider timeProvider,
        Uri? apiOrigin)
        : base("klarna", configuration, logger)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);

        // Settings are read first because the origin, the client and the currency checks all
        // depend on the configured market.
        _settings = KlarnaSettings.Read(GetConfig);
        Uri origin = apiOrigin ?? KlarnaApiBase.For(_settings.Market.Region, _settings.Environment);
        _api = new KlarnaApiClient(clients, origin, _settings, timeProvider);
        _records = new KlarnaPaymentRecords(store);
        _callbacks = new KlarnaStatusCallbackHandler(_records, logger);
    }

    /// <inheritdoc/>
    public string? CurrencyCode => _settings.Market.CurrencyNumeric;

    /// <inheritdoc/>
    public bool AcceptsCurrency(string currencyNumeric) =>
        string.Equals(currencyNumeric, _settings.Market.CurrencyNumeric, StringComparison.Ordinal);

    /// <summary>Creates a payment session and a hosted page, and returns where to send the customer.</summary>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        KlarnaSessionFactory.Validate(instruction);
        // Both checks run before any store read or Klarna call, so a rejected instruction leaves
        // no record and no Klarna session.
        EnsureMarketCurrency(instruction.Currency, nameof(instruction));

        KlarnaMarket market = _settings.Market;
        KlarnaPaymentRecord? existing = await _records.FindByOrderNumberAsync(instruction.OrderNumber, ct);
        if (existing is not null)
        {
            // Retried submissions must not take money twice, and must not pay a different order
            // for the number already sent to Klarna.
            if (existing.AmountMinor != instruction.AmountMinor
                || !string.Equals(existing.CurrencyAlpha, market.CurrencyAlpha, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The order number was already used for another amount or currency.");
            }

            // A null page falls through and a new page is made. When MapOpenSession gives null,
            // the state is null, which is "not Failed", so an ended page such as a completed one
            // is also returned rather than charged again.
            KlarnaHppSession? openSession = await _api.GetHppSessionAsync(existing.HppSessionId, ct);
            if (openSession is not null && KlarnaStatusMapper.MapOpenSession(openSession)?.State
                is not GatewayPaymentState.Failed)
            {
                // Send the customer back to the known page rather than charging again. A page
                // that failed is not reused; a new one is created instead.
                return new PaymentSession(existing.HppSessionId, existing.RedirectUrl);
            }
        }

        // The payment session comes first because the hosted page is built from its address.
        string session = await _api.CreatePaymentSessionAsync(
            KlarnaSessionFactory.PaymentSession(instruction, market),
            ct);

        // A token is always made; its hash is stored only when there is a callback address to
        // carry it.
        string callbackToken = KlarnaCallbackToken.Create();
        string? callbackUrl = KlarnaSessionFactory.StatusCallbackAddress(
            instruction.CallbackBaseUrl, instruction.OrderNumber, callbackToken);
        // Without an address the payment still goes ahead, and its outcome is known only by asking
        // through GetStatusAsync.
        if (callbackUrl is null)
        {
            Logger.LogInformation("Klarna payment created without a status callback: the host gave no https callback base");
        }

        KlarnaHostedPage page = await _api.CreateHppSessionAsync(
            KlarnaSessionFactory.HostedPage(_api.PaymentSessionAddress(session), instruction.ReturnUrl, callbackUrl),
            ct);

        // Saved only after both Klarna calls succeed, so a failure before this leaves no record
        // and a retry creates fresh sessions.
        await _records.SaveAsync(
            new KlarnaPaymentRecord
            {
                OrderNumber = instruction.OrderNumber,
                AmountMinor = instruction.AmountMinor,
                CurrencyAlpha = market.CurrencyAlpha,
                HppSessionId = page.SessionId,
                RedirectUrl = page.RedirectUrl,
                CallbackTokenHash = callbackUrl is null ? null : KlarnaHash.Of(callbackToken),
            },
            ct);

        return new PaymentSession(page.SessionId, page.RedirectUrl);
    }

    /// <summary>
    /// The state of a payment, read from Klarna: first the hosted page, then the Klarna order
    /// behind it, checked against what was recorded when the payment was created.
    /// </summary>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        KlarnaPaymentRecord? expected = await _records.FindBySessionAsync(gatewayOrderId, ct);
        if (expected is null)
        {
            // An unknown session cannot be checked against what was charged, so it stays pending
            // rather than being reported as a definite state.
            Logger.LogWarning("Klarna payment status not verifiable: no record of the session");
            return KlarnaStatusMapper.Pending(KlarnaStatusMapper.UnverifiableStatus);
        }

        // Only PluginHttpException and KlarnaApiException become an UNREACHABLE pending state; any
        // other exception propagates to the caller.
        try
        {
            KlarnaHppSession? session = await _api.GetHppSessionAsync(gatewayOrderId, ct);
            if (session is null)
            {
                return KlarnaStatusMapper.Pending(KlarnaStatusMapper.NotFoundStatus);
            }

            // A non-null result means the page alone decides the state; only a page with no open
            // state goes on to its order.
            GatewayPaymentStatus? open = KlarnaStatusMapper.MapOpenSession(session);
            if (open is not null)
            {
                return open;
            }

            if (string.IsNullOrWhiteSpace(session.OrderId))
            {
                // No order yet: genuinely in flight.
                return KlarnaStatusMapper.Pending(session.Status);
            }

            KlarnaOrder? order = await _api.GetOrderAsync(session.OrderId, ct);
            if (order is null)
            {
                return KlarnaStatusMapper.Pending(KlarnaStatusMapper.NotFoundStatus);
            }

            // MISMATCH is the raw status MapOrder gives when the order differs from the record or
            // the market currency; it is logged and returned as it is.
            GatewayPaymentStatus status = KlarnaStatusMapper.MapOrder(order, expected, _settings.Market.CurrencyNumeric);
            if (status.RawStatus == KlarnaStatusMapper.MismatchStatus)
            {
                Logger.LogWarning("Klarna order does not match the payment it was created for; reported as declined");
            }
            return status;
        }
        catch (Exception ex) when (ex is PluginHttpException or KlarnaApiException)
        {
            Logger.LogWarning("Klarna payment status could not be read: {Reason}", ex.Message);
            return KlarnaStatusMapper.Pending(KlarnaStatusMapper.UnreachableStatus);
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// The Klarna order is the refund's <see cref="RefundInstruction.TransactionId"/>, or else the
    /// order id read from the hosted-payment session named by
    /// <see cref="RefundInstruction.GatewayOrderId"/>.
    /// </remarks>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.GatewayOrderId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);
        // The allowed range '!' to '~' is printable ASCII without the space, so "rf-001" passes
        // and "rf 001" is refused.
        if (string.IsNullOrWhiteSpace(instruction.RefundId)
            || instruction.RefundId.Length > MaxRefundIdLength
            || !instruction.RefundId.All(c => c is >= '!' and <= '~'))
        {
            throw new ArgumentException(
                "The refund id must be 1 to 64 printable ASCII characters.", nameof(instruction));
        }
        EnsureMarketCurrency(instruction.Currency, nameof(instruction));

        string orderId = instruction.TransactionId ?? await ResolveOrderIdAsync(instruction.GatewayOrderId, ct);
        KlarnaOrder order = await _api.GetOrderAsync(orderId, ct)
            ?? throw new InvalidOperationException("Klarna does not know the order to refund.");
        // Ownership is checked before an earlier refund is answered, so a refund id is never
        // reported from an order that belongs to another payment.
        await EnsureOrderBelongsToPaymentAsync(order, instruction.GatewayOrderId, ct);

        // A retried call must not pay the same amount back twice, so a refund Klarna already
        // records under this refund id is answered rather than repeated.
        string? alreadyRefunded = FindRefund(order, instruction.RefundId);
        if (alreadyRefunded is not null)
        {
            return alreadyRefunded;
        }

        // Klarna is the party that knows what is left to refund.
        if (instruction.AmountMinor > order.CapturedAmount - order.RefundedAmount)
        {
            // Example: 10000 captured and 2500 refunded leaves 7500, so 8000 is refused here and
            // 7500 goes ahead.
            throw new InvalidOperationException(
                "The refund is larger than what is still refundable on the Klarna order.");
        }

        var request = new KlarnaRefundCreate
        {
            RefundedAmount = instruction.AmountMinor,
            Reference = instruction.RefundId,
        };

        // The host's refund id also travels as the Reference, which is what FindRefund matches on
        // in a later call.
        string? refundId = await _api.CreateRefundAsync(orderId, request, instruction.RefundId, ct);
        if (!string.IsNullOrWhiteSpace(refundId))
        {
            return refundId;
        }

        // When Klarna's answer carries no id, the order is read again and the refund is found by
        // its reference.
        KlarnaOrder? afterwards = await _api.GetOrderAsync(orderId, ct);
        string? recorded = afterwards is null ? null : FindRefund(afterwards, instruction.RefundId);
        return recorded
            ?? throw new InvalidOperationException("Klarna accepted the refund but reported no refund id.");
    }

    /// <inheritdoc/>
    /// <remarks>
    /// A hosted page that already reached an end is not disabled: a completed page was paid and is
    /// refused, any other end is reported instead.
    /// </remarks>
    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        // The page is read first, so only a page that can still be disabled is asked to be.
        KlarnaHppSession? page = await _api.GetHppSessionAsync(gatewayOrderId, ct);
        if (page is null)
        {
            return new PaymentCancelResult(PaymentCancelOutcome.NotFound);
        }

        // A status that CancelOutcomeOf treats as ended ends the call without a disable call; every
        // other status goes on to be disabled.
        if (CancelOutcomeOf(page.Status) is { } outcome)
        {
            return new PaymentCancelResult(outcome);
        }

        try
        {
            // A false from the disable call is reported as NotFound.
            return new PaymentCancelResult(
                await _api.DisableHppSessionAsync(gatewayOrderId, ct)
                    ? PaymentCancelOutcome.Cancelled
                    : PaymentCancelOutcome.NotFound);
        }
        catch (KlarnaApiException rejected) when (!rejected.IsTransient)
        {
            // The page may have gone from open to an end between the read and the disable, so
            // that end is what Klarna refused to disable about.
            if (await _api.GetHppSessionAsync(gatewayOrderId, ct) is { } now
                && CancelOutcomeOf(now.Status) is { } endedOutcome)
            {
                return new PaymentCancelResult(endedOutcome);
            }
            // A transient error never reaches this point. When the page is still open or can't be
            // read, the original rejection is rethrown with its stack intact.
            throw;
        }
    }

    /// <summary>Reports an ended page: a completed page was paid, so it can't be cancelled; a disabled, cancelled, failed, errored or timed-out page was not.</summary>
    private static PaymentCancelOutcome? CancelOutcomeOf(string? status) => status switch
    {
        "COMPLETED" => throw new InvalidOperationException("The payment was already paid, so it can't be cancelled."),
        "DISABLED" or "CANCELLED" or "FAILED" or "ERROR" or "TIMEOUT" => PaymentCancelOutcome.NotFound,
        _ => null,
    };

    /// <summary>The refund id Klarna remembered for the host's refund id, if it does.</summary>
    private static string? FindRefund(KlarnaOrder order, string refundId) =>
        order.Refunds?.FirstOrDefault(refund =>
            string.Equals(refund.Reference, refundId, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(refund.RefundId))?.RefundId;

    private async Task<string> ResolveOrderIdAsync(string hppSessionId, CancellationToken ct)
    {
        // A missing session, a null order id and an empty one are all refused the same way.
        string? orderId = (await _api.GetHppSessionAsync(hppSessionId, ct))?.OrderId;
        return orderId is { Length: > 0 }
            ? orderId
            : throw new InvalidOperationException("The Klarna session has no order to refund.");
    }

    private void EnsureMarketCurrency(string? currencyNumeric, string parameterName)
    {
        // Null skips the check where the host does not name a currency at all.
        if (currencyNumeric is not null && !AcceptsCurrency(currencyNumeric))
        {
            throw new ArgumentException(
                "The currency is not the one this Klarna account charges.", parameterName);
        }
    }

    private async Task EnsureOrderBelongsToPaymentAsync(KlarnaOrder order, string hppSessionId, CancellationToken ct)
    {
        // A Klarna order read through the session has to be in this account's currency and,
        // where the payment is recorded, carry its order number.
        if (!string.Equals(order.PurchaseCurrency, _settings.Market.CurrencyAlpha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The Klarna order is not in the currency of this account.");
        }

        KlarnaPaymentRecord? record = await _records.FindBySessionAsync(hppSessionId, ct);
        if (record is not null && !string.Equals(order.MerchantReference1, record.OrderNumber, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The Klarna order does not belong to this payment.");
        }
    }

    /// <summary>Serves the status callbacks Klarna sends for the hosted page.</summary>
    public Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct) =>
        _callbacks.HandleAsync(call, ct);
}
