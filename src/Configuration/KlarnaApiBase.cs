namespace Dorvalix.Plugins.Klarna.Configuration;

/// <summary>
/// Maps a region and an environment to the base address of the Klarna API.
/// The connection's endpoint is always one of these six.
/// </summary>
public static class KlarnaApiBase
{
    /// <summary>
    /// The base address of a region and environment, with a trailing slash.
    /// </summary>
    public static Uri For(KlarnaRegion region, KlarnaEnvironment environment) => region switch
    {
        KlarnaRegion.Europe => environment switch
        {
            KlarnaEnvironment.Playground => new Uri("https://api.playground.klarna.com/", UriKind.Absolute),
            KlarnaEnvironment.Production => new Uri("https://api.klarna.com/", UriKind.Absolute),
            _ => throw new ArgumentOutOfRangeException(
                nameof(region),
                "The Klarna region or environment is not known.")
        },

        KlarnaRegion.NorthAmerica => environment switch
        {
            KlarnaEnvironment.Playground => new Uri("https://api-na.playground.klarna.com/", UriKind.Absolute),
            KlarnaEnvironment.Production => new Uri("https://api-na.klarna.com/", UriKind.Absolute),
            _ => throw new ArgumentOutOfRangeException(
                nameof(region),
                "The Klarna region or environment is not known.")
        },

        KlarnaRegion.Oceania => environment switch
        {
            KlarnaEnvironment.Playground => new Uri("https://api-oc.playground.klarna.com/", UriKind.Absolute),
            KlarnaEnvironment.Production => new Uri("https://api-oc.klarna.com/", UriKind.Absolute),
            _ => throw new ArgumentOutOfRangeException(
                nameof(region),
                "The Klarna region or environment is not known.")
        },

        _ => throw new ArgumentOutOfRangeException(
            nameof(region),
            "The Klarna region or environment is not known.")
    };
}
