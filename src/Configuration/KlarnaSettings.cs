using Dorvalix.Sdk.Plugins.Diagnostics;
using System.Linq;

namespace Dorvalix.Plugins.Klarna.Configuration;

/// <summary>
/// The settings the Klarna plugin needs, read once and at the seam.
///
/// Reading at the seam keeps the set of keys in one place, and a stored value
/// that is missing or not valid fails with the key it was looked up under.
/// Environment, region and market are read from the settings Dorvalix
/// stores.
/// </summary>
public sealed partial record KlarnaSettings(
    [property: SecretMember]
    string Username,
    [property: SecretMember]
    string Password,
    KlarnaEnvironment Environment,
    KlarnaMarket Market)
{
    /// <summary>
    /// Reads the settings a section holds and checks each one, so a stored
    /// value that is not valid fails here, at the seam, and not deep inside a
    /// request.
    ///
    /// The Klarna API authenticates each request with HTTP basic
    /// authentication, so a username that holds a colon could be read as the
    /// separator between the username and the password.
    /// </summary>
    public static KlarnaSettings Read(Func<string, string?> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        // Both credentials are required before any other setting is checked. Surrounding
        // whitespace is trimmed off them.
        var username = Require(read, "apiUsername");
        var password = Require(read, "apiPassword");

        // Only the username is checked. In basic authentication the password follows the first
        // colon, so a colon inside the password is still read correctly.
        if (username.Contains(':', StringComparison.Ordinal))
        {
            throw Invalid("apiUsername");
        }

        // Codes are matched case-sensitively after trimming, so "EU" is not valid.
        var region = Require(read, "region") switch
        {
            "eu" => KlarnaRegion.Europe,
            "na" => KlarnaRegion.NorthAmerica,
            "oc" => KlarnaRegion.Oceania,
            _ => throw Invalid("region")
        };

        var environment = Require(read, "environment") switch
        {
            "playground" => KlarnaEnvironment.Playground,
            "production" => KlarnaEnvironment.Production,
            _ => throw Invalid("environment")
        };

        // The null test narrows market for the lines below. TryFind never returns true with a null
        // market.
        if (!KlarnaMarkets.TryFind(Require(read, "purchaseCountry"), out var market) || market is null)
        {
            throw Invalid("purchaseCountry");
        }

        // The market has to belong to the chosen region.
        if (market.Region != region)
        {
            throw new InvalidOperationException(
                "The Klarna setting 'purchaseCountry' belongs to another region than 'region'.");
        }

        return new KlarnaSettings(username, password, environment, market);
    }

    private static string Require(Func<string, string?> read, string key)
    {
        var value = read(key);

        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"The Klarna setting '{key}' is required.");
        }

        // Callers get the trimmed value, so " eu " reads as "eu".
        return value.Trim();
    }

    private static InvalidOperationException Invalid(string key) =>
        new($"The Klarna setting '{key}' is not valid.");
}
