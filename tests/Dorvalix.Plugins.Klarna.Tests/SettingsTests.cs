/*
 * Checks that valid settings fix the plugin to its market's currency and that each bad setting is
 * refused with a message naming the key at fault.
 */
namespace Dorvalix.Plugins.Klarna.Tests;

public class SettingsTests
{
    [Fact]
    public void GoodSettingsChargeTheMarketCurrencyOnly()
    {
        var plugin = Plugin.Create(Plugin.GoodSettings());

        Assert.Equal("752", plugin.CurrencyCode);
        Assert.True(plugin.AcceptsCurrency("752"));
        Assert.False(plugin.AcceptsCurrency("978"));
    }

    [Theory]
    [InlineData("apiPassword", null, "apiPassword")]
    [InlineData("region", "EU", "region")]
    [InlineData("region", "na", "purchaseCountry")]
    [InlineData("apiUsername", "user:name", "apiUsername")]
    public void EachRefusalNamesItsKey(string key, string? value, string named)
    {
        var settings = Plugin.GoodSettings();
        settings["Plugins:klarna:" + key] = value;

        var refused = Assert.Throws<InvalidOperationException>(() => Plugin.Create(settings));

        Assert.Contains($"'{named}'", refused.Message);
    }
}
