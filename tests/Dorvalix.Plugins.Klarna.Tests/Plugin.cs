using Dorvalix.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dorvalix.Plugins.Klarna.Tests;

/// <summary>Builds the plugin through its public constructor, as the host does.</summary>
internal static class Plugin
{
    public static Dictionary<string, string?> GoodSettings() => new()
    {
        ["Plugins:klarna:apiUsername"] = "PK123_user",
        ["Plugins:klarna:apiPassword"] = "secret",
        ["Plugins:klarna:region"] = "eu",
        ["Plugins:klarna:environment"] = "playground",
        ["Plugins:klarna:purchaseCountry"] = "SE",
    };

    public static KlarnaPaymentPlugin Create(Dictionary<string, string?> settings, IPluginStore? store = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var clients = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new KlarnaPaymentPlugin(configuration, NullLogger<KlarnaPaymentPlugin>.Instance, clients, store ?? new MemoryPluginStore());
    }
}
