/*
 * Builds KlarnaPaymentPlugin the way the host does, from configuration, a logger, an
 * IHttpClientFactory and a store, with defaults that let tests name only what they change.
 */
using Dorvalix.Sdk.Plugins.Payment;
using Dorvalix.Sdk.Plugins.Store;
using Klarna.StandIn;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dorvalix.Plugins.Klarna.Tests;

/// <summary>Builds the plugin through its public constructor, as the host does.</summary>
internal static class Plugin
{
    public const string ReturnUrl = "https://shop.example/checkout/return";
    public const string CallbackBaseUrl = "https://shop.example/plugins/klarna";

    public static Dictionary<string, string?> GoodSettings() => new()
    {
        ["Plugins:klarna:apiUsername"] = "PK123_user",
        ["Plugins:klarna:apiPassword"] = "secret",
        ["Plugins:klarna:region"] = "eu",
        ["Plugins:klarna:environment"] = "playground",
        ["Plugins:klarna:purchaseCountry"] = "SE",
    };

    /// <summary>The plugin on Klarna's stand-in (or another handler) and a store of its own.</summary>
    public static KlarnaPaymentPlugin Create(
        Dictionary<string, string?>? settings = null, HttpMessageHandler? klarna = null, IPluginStore? store = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? GoodSettings()).Build();
        var services = new ServiceCollection();
        // The client named klarna sends through the given handler, so every request the plugin
        // makes lands in KlarnaApiStandIn or another test handler, never on the network.
        services.AddHttpClient("klarna").ConfigurePrimaryHttpMessageHandler(() => klarna ?? new KlarnaApiStandIn());
        var clients = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new KlarnaPaymentPlugin(configuration, NullLogger<KlarnaPaymentPlugin>.Instance, clients, store ?? new MemoryPluginStore());
    }

    /// <summary>
    /// An order of 12500 in currency 752 with an https return address, inputs the plugin accepts
    /// under GoodSettings.
    /// </summary>
    public static PaymentInstruction Order(string orderNumber, long amountMinor = 12500, string? currency = "752") =>
        new(orderNumber, amountMinor, currency, ReturnUrl, CallbackBaseUrl);
}
