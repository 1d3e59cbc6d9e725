// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
namespace Dorvalix.Sdk.Plugins.Enums;

public enum GatewayPaymentState
{
    Pending,
    Paid,
    Failed,
}

public enum PaymentCancelOutcome
{
    Cancelled,
    NotFound,
}

/// <summary>Where a plugin endpoint is served: the public site or the host's administration.</summary>
public enum PluginArea
{
    Public,
    Admin,
}

public enum PluginRouteMethod
{
    Get,
    Post,
}
