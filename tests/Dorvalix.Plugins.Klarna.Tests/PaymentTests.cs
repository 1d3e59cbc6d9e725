/*
 * Drives KlarnaPaymentPlugin end to end against KlarnaApiStandIn and a MemoryPluginStore. It
 * covers creating a payment, reading its status, refunding and cancelling, and checks both what
 * the plugin returns and which requests reached Klarna. Pages are paid with
 * KlarnaApiStandIn.PayAsync between plugin calls, which moves a payment's status from the page to
 * the order. One theory calls KlarnaStatusMapper.MapOrder directly to fix when an order counts as
 * paid.
 */
using Dorvalix.Plugins.Klarna.Api.Wire;
using Dorvalix.Plugins.Klarna.Payments;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Payment;
using Dorvalix.Sdk.Plugins.Store;
using Klarna.StandIn;

namespace Dorvalix.Plugins.Klarna.Tests;

public class PaymentTests
{
    private readonly KlarnaApiStandIn _klarna = new();
    private readonly MemoryPluginStore _store = new();
    private readonly KlarnaPaymentPlugin _plugin;

    public PaymentTests() => _plugin = Plugin.Create(klarna: _klarna, store: _store);

    [Fact]
    public async Task TakeAPaymentReturnsOnePageForTheOrder()
    {
        PaymentSession page = await _plugin.CreatePaymentAsync(Plugin.Order("A-1001"), default);

        Assert.StartsWith("https://", page.RedirectUrl);
        var record = await new KlarnaPaymentRecords(_store).FindByOrderNumberAsync("A-1001", default);
        Assert.Equal(page.GatewayOrderId, record?.HppSessionId);

        // Asking again for the same order returns the stored page and sends no second payment
        // session to Klarna. The same order number with another amount is refused instead.
        Assert.Equal(page, await _plugin.CreatePaymentAsync(Plugin.Order("A-1001"), default));
        Assert.Single(_klarna.Requests, "POST /payments/v1/sessions");

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _plugin.CreatePaymentAsync(Plugin.Order("A-1001", amountMinor: 9900), default));
    }

    /// <summary>
    /// Each is refused before any request: an empty order number, a zero amount, a return address
    /// that is not https, and a currency other than 752, the one the good settings charge.
    /// </summary>
    public static TheoryData<PaymentInstruction> Refused() =>
    [
        Plugin.Order(""),
        Plugin.Order("A-1", amountMinor: 0),
        Plugin.Order("A-1") with { ReturnUrl = "http://shop.example/return" },
        Plugin.Order("A-1", currency: "978"),
    ];

    [Theory]
    [MemberData(nameof(Refused))]
    public async Task ARefusedInstructionCallsNoKlarna(PaymentInstruction instruction)
    {
        await Assert.ThrowsAnyAsync<ArgumentException>(() => _plugin.CreatePaymentAsync(instruction, default));

        Assert.Empty(_klarna.Requests);
    }

    [Fact]
    public async Task StatusFollowsThePageAndThenTheOrder()
    {
        // An id never created here is reported pending with the reason UNVERIFIABLE, not failed.
        Assert.Equal(KlarnaStatusMapper.Pending("UNVERIFIABLE"), await _plugin.GetStatusAsync("hpp-404", default));

        string session = (await _plugin.CreatePaymentAsync(Plugin.Order("A-1002"), default)).GatewayOrderId;
        Assert.Equal(KlarnaStatusMapper.Pending("WAITING"), await _plugin.GetStatusAsync(session, default));

        await _klarna.PayAsync(session);
        GatewayPaymentStatus paid = await _plugin.GetStatusAsync(session, default);

        Assert.Equal(GatewayPaymentState.Paid, paid.State);
        Assert.StartsWith("order-", paid.TransactionId);
        // 12500 is Plugin.Order's default amount, which PayAsync captures in full.
        Assert.Equal(12500, paid.AmountMinor);
        Assert.Equal("752", paid.Currency);
    }

    [Fact]
    public async Task AKlarnaThatCannotBeReachedLeavesThePaymentPending()
    {
        string session = (await _plugin.CreatePaymentAsync(Plugin.Order("A-1003"), default)).GatewayOrderId;
        // The second plugin shares the store, so it knows the session, but every request throws;
        // the status stays pending with UNREACHABLE.
        var cutOff = Plugin.Create(klarna: new Unreachable(), store: _store);

        Assert.Equal(KlarnaStatusMapper.Pending("UNREACHABLE"), await cutOff.GetStatusAsync(session, default));
    }

    public static TheoryData<string, string, long, string, long, GatewayPaymentState> Orders() => new()
    {
        // status, fraud status, captured, reference, order amount: the outcome against a record of A-1 at 10000.
        { "AUTHORIZED", "PENDING", 0, "A-1", 10000, GatewayPaymentState.Pending },
        { "PART_CAPTURED", "ACCEPTED", 6000, "A-1", 10000, GatewayPaymentState.Pending },
        { "CAPTURED", "ACCEPTED", 10000, "A-2", 10000, GatewayPaymentState.Failed },
        { "CAPTURED", "ACCEPTED", 9000, "A-1", 9000, GatewayPaymentState.Failed },
        { "CLOSED", "ACCEPTED", 0, "A-1", 10000, GatewayPaymentState.Failed },
        { "CLOSED", "ACCEPTED", 10000, "A-1", 10000, GatewayPaymentState.Paid },
    };

    [Theory]
    [MemberData(nameof(Orders))]
    public void AnOrderIsPaidOnlyWhenItIsTheRecordedOneAndCapturedInFull(
        string status, string fraudStatus, long captured, string reference, long amount, GatewayPaymentState expected)
    {
        var record = new KlarnaPaymentRecord
        {
            OrderNumber = "A-1", AmountMinor = 10000, CurrencyAlpha = "SEK", HppSessionId = "hpp-1", RedirectUrl = Plugin.ReturnUrl,
        };
        var order = new KlarnaOrder
        {
            OrderId = "order-1", Status = status, FraudStatus = fraudStatus, OrderAmount = amount,
            CapturedAmount = captured, PurchaseCurrency = "SEK", MerchantReference1 = reference,
        };

        Assert.Equal(expected, KlarnaStatusMapper.MapOrder(order, record, "752").State);
    }

    [Fact]
    public async Task RefundPaysBackOnceAndNoMoreThanIsLeft()
    {
        string session = (await _plugin.CreatePaymentAsync(Plugin.Order("A-1004"), default)).GatewayOrderId;
        await _klarna.PayAsync(session);
        // 5000 is refunded from the 12500 paid; rf-001 is reused below to show that a repeated
        // refund is not sent twice.
        RefundInstruction refund = new(session, null, 5000, 0, "rf-001", "752");

        string refundId = await _plugin.RefundAsync(refund, default);

        Assert.StartsWith("refund-", refundId);
        // Repeating the same instruction returns the first refund id while only one refunds
        // request is sent, so the repeat is answered without reaching Klarna.
        Assert.Equal(refundId, await _plugin.RefundAsync(refund, default));
        Assert.Single(_klarna.Requests, r => r.EndsWith("/refunds"));
        // After the first refund, 12500 - 5000 = 7500 is left, so 7501 is more than
        // KlarnaApiStandIn allows, and its 403 surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _plugin.RefundAsync(refund with { RefundId = "rf-002", AmountMinor = 7501 }, default));
        // A refund id containing a space is rejected as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(
            () => _plugin.RefundAsync(refund with { RefundId = "rf 003" }, default));
    }

    [Fact]
    public async Task CancelDisablesAnOpenPageAndReportsAnEndedOne()
    {
        string open = (await _plugin.CreatePaymentAsync(Plugin.Order("A-1005"), default)).GatewayOrderId;
        string paid = (await _plugin.CreatePaymentAsync(Plugin.Order("A-1006"), default)).GatewayOrderId;
        await _klarna.PayAsync(paid);

        // An open page is disabled and then reads as declined with DISABLED. A paid page cannot be
        // cancelled and stays paid. An unknown id gives NotFound rather than an exception.
        Assert.Equal(PaymentCancelOutcome.Cancelled, (await _plugin.CancelPaymentAsync(open, default)).Outcome);
        Assert.Equal(KlarnaStatusMapper.Declined("DISABLED"), await _plugin.GetStatusAsync(open, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _plugin.CancelPaymentAsync(paid, default));
        Assert.Equal(GatewayPaymentState.Paid, (await _plugin.GetStatusAsync(paid, default)).State);
        Assert.Equal(PaymentCancelOutcome.NotFound, (await _plugin.CancelPaymentAsync("hpp-404", default)).Outcome);
    }

    private sealed class Unreachable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("Connection refused.");
    }
}
