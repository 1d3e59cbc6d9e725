using Dorvalix.Plugins.Klarna.Api.Wire;
using Dorvalix.Sdk.Plugins.Enums;
using Dorvalix.Sdk.Plugins.Payment;

namespace Dorvalix.Plugins.Klarna.Payments;

/// <summary>
/// Turns what Klarna reports about a payment into the status the payment layer
/// understands.
///
/// A status Klarna adds later maps to <see cref="GatewayPaymentState.Pending"/>,
/// which is the only state that is safe for one it has not seen: the payment
/// retries instead of being treated as finished.
/// </summary>
internal static class KlarnaStatusMapper
{
    /// <summary>
    /// What records a capture whose reference, amount or currency did not
    /// match.
    /// </summary>
    public const string MismatchStatus = "MISMATCH";

    /// <summary>
    /// What records a check that never reached Klarna.
    /// </summary>
    public const string UnreachableStatus = "UNREACHABLE";

    /// <summary>
    /// What records the verification of a notification answered with a status
    /// that says nothing about the payment.
    /// </summary>
    public const string UnverifiableStatus = "UNVERIFIABLE";

    /// <summary>
    /// What records an order the gateway could not find at that identifier.
    /// </summary>
    public const string NotFoundStatus = "NOT_FOUND";

    /// <summary>
    /// The status of a Hosted Payment Page session, or <see langword="null"/>
    /// when the session is completed and the order has to be asked next.
    /// States Klarna adds later stay pending.
    /// </summary>
    public static GatewayPaymentStatus? MapOpenSession(KlarnaHppSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The status is matched exactly and case-sensitively. A null or differently cased status
        // falls through to pending.
        return session.Status switch
        {
            // The session is closed and the order exists; whether it is paid
            // is the order's business, asked next.
            "COMPLETED" => null,

            // Every one of these ended the page without an order behind it.
            "CANCELLED"
            or "FAILED"
            or "DISABLED"
            or "ERROR"
            or "TIMEOUT" => Declined(session.Status),

            _ => Pending(session.Status)
        };
    }

    /// <summary>
    /// The status of an order once Klarna has decided. It is paid only when
    /// the order is the one recorded, its fraud check is accepted and the
    /// full amount is captured.
    /// </summary>
    public static GatewayPaymentStatus MapOrder(
        KlarnaOrder order,
        KlarnaPaymentRecord expected,
        string currencyNumeric)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentException.ThrowIfNullOrWhiteSpace(currencyNumeric);

        // A cancelled, expired or rejected order is final.
        if (order.Status is "CANCELLED" or "EXPIRED"
            || order.FraudStatus == "REJECTED")
        {
            return Declined(order.Status);
        }

        // The order must be the one recorded: reference, currency and amount.
        if (
            !string.Equals(order.MerchantReference1, expected.OrderNumber, StringComparison.Ordinal)
            || !string.Equals(
                order.PurchaseCurrency,
                expected.CurrencyAlpha,
                StringComparison.OrdinalIgnoreCase)
            || order.OrderAmount != expected.AmountMinor)
        {
            return Declined(MismatchStatus);
        }

        // Until Klarna accepts the fraud check, the order waits.
        if (order.FraudStatus != "ACCEPTED")
        {
            return Pending(order.Status);
        }

        // CLOSED counts as captured only together with the full amount checked below.
        var captured = order.Status
            is "CAPTURED" or "PART_CAPTURED" or "CLOSED";

        // A capture short of the full amount has not paid the whole invoice,
        // so it waits; a closed one with nothing captured ran out of time.
        if (captured
            && order.CapturedAmount == expected.AmountMinor
            && !string.IsNullOrWhiteSpace(order.OrderId))
        {
            // The captured amount equals the expected amount here. The currency is the numeric
            // code passed in, not one read from the order.
            return new GatewayPaymentStatus(
                GatewayPaymentState.Paid,
                order.OrderId,
                order.Status,
                order.CapturedAmount,
                currencyNumeric);
        }

        // With 10000 expected, PART_CAPTURED at 6000 stays pending. CLOSED at 0 fails. CLOSED at
        // 6000 stays pending.
        return order.Status == "CLOSED" && order.CapturedAmount == 0
            ? Declined(order.Status)
            : Pending(order.Status);
    }

    /// <summary>
    /// A not-yet-final answer: the order payment waits for the next callback.
    /// </summary>
    public static GatewayPaymentStatus Pending(string? raw) => new(GatewayPaymentState.Pending, null, raw, null);

    /// <summary>
    /// A final answer that was not a payment.
    /// </summary>
    public static GatewayPaymentStatus Declined(string? raw) => new(GatewayPaymentState.Failed, null, raw, null);
}
