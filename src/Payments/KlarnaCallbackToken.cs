using System.Security.Cryptography;

namespace Dorvalix.Plugins.Klarna.Payments;

/// <summary>
/// The token a callback address carries to mark itself as speaking for a recorded order.
/// </summary>
internal static class KlarnaCallbackToken
{
    // 32 bytes of random data, which is 43 characters without the padding Base64 adds.
    private const int TokenBytes = 32;
    /// <summary>
    /// 32 bytes give 44 Base64 characters ending in one '='; trimming leaves 43. If TokenBytes
    /// changes, this must change with it, or IsWellFormed rejects every new token.
    /// </summary>
    public const int TokenLength = 43;

    /// <summary>A new token, safe to carry in a URL without escaping.</summary>
    public static string Create() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(TokenBytes))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>Whether a string could be a token this plugin issued.</summary>
    public static bool IsWellFormed(string? token) =>
        token is not null
        && token.Length == TokenLength
        && token.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
