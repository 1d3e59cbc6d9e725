// A stand-in for the Dorvalix host's plugin SDK: only the members the plugin and the example call.
using System.Text.Json;
using Dorvalix.Sdk.Plugins.Enums;

namespace Dorvalix.Sdk.Plugins.Endpoints;

/// <summary>A plugin that serves HTTP calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One HTTP call routed to a plugin. Route is the path below the plugin's base; Host is the host's services.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Query,
    ReadOnlyMemory<byte> Body,
    object? Host);

/// <summary>A plugin's answer to a call.</summary>
public sealed record PluginReply(int Status, ReadOnlyMemory<byte> Body, string ContentType)
{
    /// <summary>An error answer whose small JSON body names the code.</summary>
    public static PluginReply Problem(int status, string code) =>
        new(status, JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string> { ["error"] = code }), "application/json");

    public static PluginReply Raw(int status, ReadOnlyMemory<byte> body, string contentType) => new(status, body, contentType);
}
