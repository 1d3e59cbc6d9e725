using System.Text.Json.Serialization;

namespace Dorvalix.Plugins.Klarna.Payments;

/// <summary>
/// What was promised for one Klarna hosted page: the order number, amount, currency, the
/// session and where the customer is sent, so an outcome and a refund are checked against what
/// was charged rather than trusted. The callback token is kept only as its hash.
/// </summary>
internal sealed class KlarnaPaymentRecord
{
    [JsonPropertyName("orderNumber")]
    public required string OrderNumber { get; init; }

    [JsonPropertyName("amountMinor")]
    public required long AmountMinor { get; init; }

    /// <summary>
    /// This holds the alphabetic code, unlike the numeric code the plugin compares incoming
    /// currencies against. Stored records are read back by these JSON names, so renaming one loses
    /// the field for records already saved.
    /// </summary>
    [JsonPropertyName("currency")]
    public required string CurrencyAlpha { get; init; }

    [JsonPropertyName("hppSessionId")]
    public required string HppSessionId { get; init; }

    [JsonPropertyName("redirectUrl")]
    public required string RedirectUrl { get; init; }

    /// <summary>
    /// Null when the payment was created without a callback address, so no callback token can match
    /// it.
    /// </summary>
    [JsonPropertyName("callbackTokenHash")]
    public string? CallbackTokenHash { get; init; }
}
