using System.Linq;

namespace Dorvalix.Plugins.Klarna.Configuration;

/// <summary>
/// A Klarna market: a country, its currency and the region that serves it.
/// </summary>
public sealed record KlarnaMarket(
    string Country,
    string CurrencyAlpha,
    string CurrencyNumeric,
    KlarnaRegion Region);

/// <summary>
/// The Klarna markets Dorvalix can sell in, written out rather than derived
/// from a currency table. A country absent from the table answers with no
/// market rather than with a guess.
/// </summary>
public static class KlarnaMarkets
{
    /// <summary>The numeric code of the euro.</summary>
    private const string EuroNumeric = "978";

    /// <summary>
    /// Keys are upper-case codes compared ordinally, and TryFind upper-cases its input to match.
    /// ToDictionary throws on a repeated country, so a duplicate row fails the first use of
    /// KlarnaMarkets. Numeric codes are strings so "036" keeps its leading zero.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, KlarnaMarket> ByCountry =
        new KlarnaMarket[]
        {
            new("AT", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("BE", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("CH", "CHF", "756", KlarnaRegion.Europe),
            new("CZ", "CZK", "203", KlarnaRegion.Europe),
            new("DE", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("DK", "DKK", "208", KlarnaRegion.Europe),
            new("ES", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("FI", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("FR", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("GB", "GBP", "826", KlarnaRegion.Europe),
            new("GR", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("HU", "HUF", "348", KlarnaRegion.Europe),
            new("IE", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("IT", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("NL", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("NO", "NOK", "578", KlarnaRegion.Europe),
            new("PL", "PLN", "985", KlarnaRegion.Europe),
            new("PT", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("RO", "RON", "946", KlarnaRegion.Europe),
            new("SE", "SEK", "752", KlarnaRegion.Europe),
            new("SK", "EUR", EuroNumeric, KlarnaRegion.Europe),
            new("US", "USD", "840", KlarnaRegion.NorthAmerica),
            new("CA", "CAD", "124", KlarnaRegion.NorthAmerica),
            new("MX", "MXN", "484", KlarnaRegion.NorthAmerica),
            new("AU", "AUD", "036", KlarnaRegion.Oceania),
            new("NZ", "NZD", "554", KlarnaRegion.Oceania)
        }.ToDictionary(market => market.Country, StringComparer.Ordinal);

    /// <summary>
    /// Finds the market for a two-letter country code, in either case.
    /// Anything else means no market and no lookup.
    /// </summary>
    public static bool TryFind(string country, out KlarnaMarket? market)
    {
        market = null;

        // Null, a wrong length or anything other than ASCII letters is refused before
        // upper-casing. For ASCII letters the invariant upper-casing is exact: "de" becomes "DE".
        if (country is not { Length: 2 } || !country.All(char.IsAsciiLetter))
        {
            return false;
        }

        // On a miss TryGetValue leaves market null, matching the false it returns.
        return ByCountry.TryGetValue(country.ToUpperInvariant(), out market);
    }
}
