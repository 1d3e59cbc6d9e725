using System.Text.Json.Serialization;

namespace Dorvalix.Plugins.Klarna.Api.Wire;

/// <summary>
/// The error body that Klarna sends when it refuses a call.
/// </summary>
public sealed class KlarnaErrorMessage
{
    /// <summary>Stable error code for the case.</summary>
    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; init; }

    /// <summary>Id for the request, for Klarna's logs.</summary>
    [JsonPropertyName("correlation_id")]
    public string? CorrelationId { get; init; }
}

/// <summary>
/// The merchant addresses at which a hosted payment page session ends.
/// </summary>
public sealed class KlarnaHppMerchantUrls
{
    /// <summary>
    /// Address for the success page for this payment session.
    /// </summary>
    [JsonPropertyName("success")]
    public required string Success { get; init; }

    /// <summary>
    /// Address for the cancellation page for this payment session.
    /// </summary>
    [JsonPropertyName("cancel")]
    public required string Cancel { get; init; }

    /// <summary>
    /// The address the customer returns to on going back.
    /// </summary>
    [JsonPropertyName("back")]
    public required string Back { get; init; }

    /// <summary>
    /// Address for the failure page for this payment session.
    /// </summary>
    [JsonPropertyName("failure")]
    public required string Failure { get; init; }

    /// <summary>
    /// Address for the technical failure page for this payment session.
    /// </summary>
    [JsonPropertyName("error")]
    public required string Error { get; init; }

    /// <summary>
    /// The address Klarna calls with updates of the order's status. Omitted when
    /// null.
    /// </summary>
    [JsonPropertyName("status_update")]
    public string? StatusUpdate { get; init; }
}

/// <summary>
/// Options for the hosted payment page session.
/// </summary>
public sealed class KlarnaHppOptions
{
    /// <summary>
    /// How the page places the order of its payment session.
    /// </summary>
    [JsonPropertyName("place_order_mode")]
    public required string PlaceOrderMode { get; init; }
}

/// <summary>
/// A hosted payment page session as Klarna returns it.
/// </summary>
public sealed class KlarnaHppSession
{
    /// <summary>
    /// The Klarna session id.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    /// <summary>
    /// The session status.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    /// <summary>
    /// The order id, once there is one.
    /// </summary>
    [JsonPropertyName("order_id")]
    public string? OrderId { get; init; }
}

/// <summary>
/// Creates a hosted payment page session.
/// </summary>
public sealed class KlarnaHppSessionCreate
{
    /// <summary>
    /// The address of the payment session that this page is for.
    /// </summary>
    [JsonPropertyName("payment_session_url")]
    public required string PaymentSessionUrl { get; init; }

    /// <summary>
    /// The addresses that the customer returns to, and the address that receives
    /// updates of the order's status.
    /// </summary>
    [JsonPropertyName("merchant_urls")]
    public required KlarnaHppMerchantUrls MerchantUrls { get; init; }

    /// <summary>
    /// Options for the hosted payment page session.
    /// </summary>
    [JsonPropertyName("options")]
    public required KlarnaHppOptions Options { get; init; }
}

/// <summary>
/// The answer to creating a hosted payment page session.
/// </summary>
public sealed class KlarnaHppSessionCreated
{
    /// <summary>
    /// The Klarna session id.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }

    /// <summary>
    /// The address the customer is sent to.
    /// </summary>
    [JsonPropertyName("redirect_url")]
    public string? RedirectUrl { get; init; }
}

/// <summary>
/// An order as Klarna's Order Management API returns it. Only the members this
/// plugin uses are named; all others are ignored.
/// </summary>
public sealed class KlarnaOrder
{
    /// <summary>
    /// The Klarna order id.
    /// </summary>
    [JsonPropertyName("order_id")]
    public string? OrderId { get; init; }

    /// <summary>
    /// The order status.
    /// </summary>
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    /// <summary>
    /// The status of fraud checks on the order.
    /// </summary>
    [JsonPropertyName("fraud_status")]
    public string? FraudStatus { get; init; }

    /// <summary>
    /// The total amount the merchant and the customer agreed on.
    /// </summary>
    [JsonPropertyName("order_amount")]
    public long OrderAmount { get; init; }

    /// <summary>
    /// Gross amount captured so far.
    /// </summary>
    [JsonPropertyName("captured_amount")]
    public long CapturedAmount { get; init; }

    /// <summary>
    /// Gross amount refunded so far; zero when absent.
    /// </summary>
    [JsonPropertyName("refunded_amount")]
    public long RefundedAmount { get; init; }

    /// <summary>
    /// The ISO 4217 currency of the amounts above.
    /// </summary>
    [JsonPropertyName("purchase_currency")]
    public string? PurchaseCurrency { get; init; }

    /// <summary>
    /// The merchant's reference for the order.
    /// </summary>
    [JsonPropertyName("merchant_reference1")]
    public string? MerchantReference1 { get; init; }

    /// <summary>
    /// The refunds made so far.
    /// </summary>
    [JsonPropertyName("refunds")]
    public IReadOnlyList<KlarnaRefund>? Refunds { get; init; }
}

/// <summary>
/// An order line.
/// </summary>
public sealed class KlarnaOrderLine
{
    /// <summary>
    /// The kind of line.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    /// <summary>
    /// The product reference.
    /// </summary>
    [JsonPropertyName("reference")]
    public required string Reference { get; init; }

    /// <summary>
    /// The product name shown to the customer.
    /// </summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// The item count.
    /// </summary>
    [JsonPropertyName("quantity")]
    public required long Quantity { get; init; }

    /// <summary>
    /// The unit price in minor units.
    /// </summary>
    [JsonPropertyName("unit_price")]
    public required long UnitPrice { get; init; }

    /// <summary>
    /// The tax rate.
    /// </summary>
    [JsonPropertyName("tax_rate")]
    public required long TaxRate { get; init; }

    /// <summary>
    /// The total amount of the line.
    /// </summary>
    [JsonPropertyName("total_amount")]
    public required long TotalAmount { get; init; }

    /// <summary>
    /// The tax portion of <c>total_amount</c>.
    /// </summary>
    [JsonPropertyName("total_tax_amount")]
    public required long TotalTaxAmount { get; init; }
}

/// <summary>
/// Creates a Klarna payment session, which backs the hosted payment page session.
/// </summary>
public sealed class KlarnaPaymentSessionCreate
{
    /// <summary>
    /// The country the purchase is made in.
    /// </summary>
    [JsonPropertyName("purchase_country")]
    public required string PurchaseCountry { get; init; }

    /// <summary>
    /// The ISO 4217 currency the amounts are in.
    /// </summary>
    [JsonPropertyName("purchase_currency")]
    public required string PurchaseCurrency { get; init; }

    /// <summary>
    /// The locale the customer sees.
    /// </summary>
    [JsonPropertyName("locale")]
    public required string Locale { get; init; }

    /// <summary>
    /// The total amount of the order lines.
    /// </summary>
    [JsonPropertyName("order_amount")]
    public required long OrderAmount { get; init; }

    /// <summary>
    /// The tax portion of <c>order_amount</c>.
    /// </summary>
    [JsonPropertyName("order_tax_amount")]
    public required long OrderTaxAmount { get; init; }

    /// <summary>
    /// The order lines.
    /// </summary>
    [JsonPropertyName("order_lines")]
    public required IReadOnlyList<KlarnaOrderLine> OrderLines { get; init; }

    /// <summary>
    /// The merchant's reference for the order.
    /// </summary>
    [JsonPropertyName("merchant_reference1")]
    public required string MerchantReference1 { get; init; }

    /// <summary>
    /// The intent of the session.
    /// </summary>
    [JsonPropertyName("intent")]
    public required string Intent { get; init; }
}

/// <summary>
/// The answer to creating a payment session.
/// </summary>
public sealed class KlarnaPaymentSessionCreated
{
    /// <summary>
    /// The Klarna session id.
    /// </summary>
    [JsonPropertyName("session_id")]
    public string? SessionId { get; init; }
}

/// <summary>
/// A refund as Klarna returns it.
/// </summary>
public sealed class KlarnaRefund
{
    /// <summary>
    /// The refund id.
    /// </summary>
    [JsonPropertyName("refund_id")]
    public string? RefundId { get; init; }

    /// <summary>
    /// The gross amount refunded.
    /// </summary>
    [JsonPropertyName("refunded_amount")]
    public long RefundedAmount { get; init; }

    /// <summary>
    /// Any reference the merchant added to the refund, returned as given.
    /// </summary>
    [JsonPropertyName("reference")]
    public string? Reference { get; init; }
}

/// <summary>
/// Creates a refund.
/// </summary>
public sealed class KlarnaRefundCreate
{
    /// <summary>
    /// The amount to refund.
    /// </summary>
    [JsonPropertyName("refunded_amount")]
    public required long RefundedAmount { get; init; }

    /// <summary>
    /// The merchant's reference for the refund.
    /// </summary>
    [JsonPropertyName("reference")]
    public required string Reference { get; init; }
}

/// <summary>
/// The body Klarna posts to the hosted page's status update address.
/// </summary>
public sealed class KlarnaStatusCallbackBody
{
    /// <summary>
    /// The id of this event, the same on every delivery of it.
    /// </summary>
    [JsonPropertyName("event_id")]
    public string? EventId { get; init; }

    /// <summary>
    /// The hosted payment page session the event is about.
    /// </summary>
    [JsonPropertyName("session")]
    public KlarnaHppSession? Session { get; init; }
}
