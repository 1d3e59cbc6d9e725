// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Dorvalix.Sdk.Base;

/// <summary>The base of a payment gateway plugin: its id, its own settings and its logger.</summary>
public abstract class PaymentGatewayBase
{
    private readonly string _id;
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string id, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);

        _id = id;
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>A setting of the plugin's own section, <c>Plugins:{id}:{key}</c>, or null.</summary>
    protected string? GetConfig(string key) => _configuration[$"Plugins:{_id}:{key}"];
}
