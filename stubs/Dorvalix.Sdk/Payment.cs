// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
using Dorvalix.Sdk.Plugins.Enums;

namespace Dorvalix.Sdk.Plugins.Payment;

/// <summary>A payment gateway the host charges, reads and refunds through.</summary>
public interface IPaymentGatewayPlugin
{
    /// <summary>The numeric ISO 4217 code of the currency the gateway charges, or null for any.</summary>
    string? CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Refunds and returns the gateway's refund id.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A gateway that can also cancel a payment that has not ended.</summary>
public interface IPaymentCancelPlugin : IPaymentGatewayPlugin
{
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}

/// <summary>What the host asks to be charged. Currency is a numeric ISO 4217 code, or null.</summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string? Currency,
    string ReturnUrl,
    string CallbackBaseUrl,
    string? Language = null);

/// <summary>The gateway's id for the payment and where the customer is sent.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>A payment's state as the gateway reports it.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? RawStatus,
    long? AmountMinor,
    string? Currency = null);

/// <summary>What the host asks to be paid back. Currency is a numeric ISO 4217 code, or null.</summary>
public sealed record RefundInstruction(
    string GatewayOrderId,
    string? TransactionId,
    long AmountMinor,
    long AlreadyRefundedMinor,
    string RefundId,
    string? Currency);

public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome);
