namespace Dorvalix.Plugins.Klarna.Configuration;

/// <summary>
/// Klarna's test environment, or its live one.
/// </summary>
public enum KlarnaEnvironment
{
    Playground,
    Production,
}
