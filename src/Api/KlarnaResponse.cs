using System.Net;

namespace Dorvalix.Plugins.Klarna.Api;

/// <summary>A bounded answer from Klarna.</summary>
/// <param name="Status">The status.</param>
/// <param name="Body">The body, already read and bounded; never null.</param>
/// <param name="RefundId">The refund id from its header, or null.</param>
internal sealed record KlarnaResponse(HttpStatusCode Status, byte[] Body, string? RefundId)
{
    /// <summary>True for any 2xx status.</summary>
    public bool IsSuccess => (int)Status is >= 200 and <= 299;
}
