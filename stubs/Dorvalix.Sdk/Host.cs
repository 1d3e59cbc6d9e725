// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
namespace Dorvalix.Sdk.Plugins.Host;

/// <summary>The host's payment services that a plugin may call.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the host to read the payment again from the gateway.</summary>
    Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct);
}
