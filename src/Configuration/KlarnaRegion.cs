namespace Dorvalix.Plugins.Klarna.Configuration;

/// <summary>
/// The Klarna region that serves a market, each with its own API address.
/// </summary>
public enum KlarnaRegion
{
    Europe,
    NorthAmerica,
    Oceania,
}
