using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorvalix.Plugins.Klarna.Api;

/// <summary>
/// The one set of serializer options that the plugin uses to send and read.
/// </summary>
internal static class KlarnaJson
{
    /// <summary>
    /// Options for every request and every answer. Unknown members in an answer
    /// are ignored, because Klarna may add fields. An answer is checked against
    /// the shape this plugin names, not against an exact one.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.General)
    {
        // Optional members are omitted rather than written as null, so every
        // nullable property in the contract is optional on the wire.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,

        // Klarna's members are lower snake case, and every name here states
        // this explicitly.
        PropertyNameCaseInsensitive = false,

        // Klarna's documents are shallow; a deeper one is refused.
        MaxDepth = 16,
    };
}
