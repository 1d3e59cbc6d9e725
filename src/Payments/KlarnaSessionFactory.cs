using Dorvalix.Plugins.Klarna.Api;
using Dorvalix.Plugins.Klarna.Api.Wire;
using Dorvalix.Plugins.Klarna.Configuration;
using Dorvalix.Sdk.Plugins.Payment;
using System.Linq;

namespace Dorvalix.Plugins.Klarna.Payments;

/// <summary>
/// Builds the Klarna requests for one payment: the payment session and the
/// Hosted Payment Page on top of it.
///
/// Dorvalix has one amount and no line items, so the session carries a
/// single digital line for the whole amount.
/// </summary>
internal static class KlarnaSessionFactory
{
    /// <summary>
    /// The path, relative to the callback base address, at which Klarna calls
    /// us.
    /// </summary>
    public const string StatusCallbackRoute = "/status";

    /// <summary>
    /// The query parameter that carries the hashed order number.
    /// </summary>
    public const string OrderQueryName = "order";

    /// <summary>
    /// The query parameter that carries the nonce from the callback address.
    /// </summary>
    public const string TokenQueryName = "token";

    /// <summary>
    /// The largest amount, in minor units, a payment may carry.
    /// </summary>
    public const long MaxAmountMinor = 100_000_000;

    private const int MaxTextLength = 255;
    private const string DigitalLineType = "digital";
    private const string BuyIntent = "buy";

    /// <summary>
    /// The place order mode the Hosted Payment Page is opened with.
    /// </summary>
    private const string CaptureOrderMode = "CAPTURE_ORDER";

    /// <summary>
    /// The language used when the instruction carries none that fits a
    /// locale.
    /// </summary>
    private const string DefaultLanguage = "en";

    /// <summary>
    /// Fails before anything has left the installation, so a misconfigured
    /// checkout does not pay for a request that would be declined anyway. The
    /// language is checked where it is used.
    /// </summary>
    public static void Validate(PaymentInstruction instruction)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // 255 characters at most. A control character is refused because the order number travels
        // as the line reference and the merchant reference.
        if (string.IsNullOrWhiteSpace(instruction.OrderNumber)
            || instruction.OrderNumber.Length > MaxTextLength
            || instruction.OrderNumber.Any(char.IsControl))
        {
            throw new ArgumentException(
                "The order number is empty, too long or holds a control character.",
                nameof(instruction));
        }

        // Zero and negative amounts are refused. The ceiling of 100_000_000 minor units is
        // 1,000,000.00 in a two-decimal currency.
        if (instruction.AmountMinor <= 0 || instruction.AmountMinor > MaxAmountMinor)
        {
            throw new ArgumentOutOfRangeException(
                nameof(instruction),
                "The amount must be positive and within Klarna's limit.");
        }

        // The return address becomes every merchant address of the Hosted Payment Page, so it is
        // checked once here.
        if (!KlarnaAddress.IsHttps(instruction.ReturnUrl))
        {
            throw new ArgumentException(
                "The return address must be an absolute https address.",
                nameof(instruction));
        }
    }

    /// <summary>
    /// The request that opens the payment session inside the Hosted Payment
    /// Page.
    /// </summary>
    public static KlarnaPaymentSessionCreate PaymentSession(
        PaymentInstruction instruction,
        KlarnaMarket market)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentNullException.ThrowIfNull(market);

        // One line for the whole amount, with no tax on it.
        var line = new KlarnaOrderLine
        {
            Type = DigitalLineType,
            Reference = instruction.OrderNumber,
            Name = LineName(instruction.OrderNumber),
            Quantity = 1,
            UnitPrice = instruction.AmountMinor,
            TaxRate = 0,
            TotalAmount = instruction.AmountMinor,
            TotalTaxAmount = 0
        };

        // MerchantReference1 carries the order number, and MapOrder only accepts an order whose
        // reference matches it exactly.
        return new KlarnaPaymentSessionCreate
        {
            PurchaseCountry = market.Country,
            PurchaseCurrency = market.CurrencyAlpha,
            Locale = Locale(instruction.Language, market.Country),
            OrderAmount = instruction.AmountMinor,
            OrderTaxAmount = 0,
            OrderLines = [line],
            MerchantReference1 = instruction.OrderNumber,
            Intent = BuyIntent
        };
    }

    /// <summary>
    /// The request that hands the session over to its Hosted Payment Page.
    /// </summary>
    public static KlarnaHppSessionCreate HostedPage(
        string paymentSessionAddress,
        string returnUrl,
        string? statusCallbackAddress)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(paymentSessionAddress);
        ArgumentException.ThrowIfNullOrWhiteSpace(returnUrl);

        return new KlarnaHppSessionCreate
        {
            PaymentSessionUrl = paymentSessionAddress,
            MerchantUrls = new KlarnaHppMerchantUrls
            {
                // Every outcome leads back to the same return page.
                Success = returnUrl,
                Cancel = returnUrl,
                Back = returnUrl,
                Failure = returnUrl,
                Error = returnUrl,
                StatusUpdate = statusCallbackAddress
            },
            Options = new KlarnaHppOptions { PlaceOrderMode = CaptureOrderMode }
        };
    }

    /// <summary>
    /// The address Klarna calls back, or <see langword="null"/> when the base
    /// address is not an absolute https address or already holds a query
    /// string.
    /// </summary>
    public static string? StatusCallbackAddress(
        string callbackBaseUrl,
        string orderNumber,
        string token)
    {
        // A base that already holds a query would get a second '?'. A trailing '/' is trimmed so
        // the route is not joined with a doubled slash.
        if (!KlarnaAddress.IsHttps(callbackBaseUrl) || callbackBaseUrl.Contains('?', StringComparison.Ordinal))
        {
            return null;
        }

        // The order number could carry a character a query string will not
        // hold back; its hash cannot, and it is what finds the order again.
        return callbackBaseUrl.TrimEnd('/')
            + StatusCallbackRoute
            + '?' + OrderQueryName + '=' + KlarnaHash.Of(orderNumber)
            + '&' + TokenQueryName + '=' + Uri.EscapeDataString(token);
    }

    /// <summary>
    /// The checkout language, two letters, with the country joined on: Klarna
    /// names a locale as 'fr-FR'.
    /// </summary>
    private static string Locale(string? language, string country)
    {
        // "FR" becomes "fr" and gives "fr-FR". Null, "fra" or "f1" falls back to "en" and gives
        // "en-FR".
        var code = language is { Length: 2 } && language.All(char.IsAsciiLetter)
            ? language.ToLowerInvariant()
            : DefaultLanguage;

        return code + '-' + country;
    }

    /// <summary>
    /// The name of the line, cut to the longest text Klarna takes.
    /// </summary>
    private static string LineName(string orderNumber)
    {
        var name = "Invoice payment " + orderNumber;

        // "Invoice payment " is 16 characters, so an order number of the allowed 255 makes a
        // 271-character name that is cut to 255.
        return name.Length <= MaxTextLength ? name : name[..MaxTextLength];
    }
}
