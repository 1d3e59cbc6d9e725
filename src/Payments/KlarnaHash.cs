using System.Security.Cryptography;
using System.Text;

namespace Dorvalix.Plugins.Klarna.Payments;

/// <summary>
/// SHA-256 of a one-off value, written to the store in place of the value itself.
/// </summary>
internal static class KlarnaHash
{
    /// <summary>Hex digits in one hash: 256 bits at four each.</summary>
    public const int HexLength = 64;

    /// <summary>The hash of a value, lower-case hex.</summary>
    public static string Of(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Lower case keeps what is stored inside IsHash, which accepts only the digits and a to f.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>Whether a store field is a hash rather than a value or missing.</summary>
    public static bool IsHash(string? text) =>
        text is not null
        && text.Length == HexLength
        && text.All(c => char.IsAsciiDigit(c) || c is >= 'a' and <= 'f');

    /// <summary>
    /// Whether a token matches a stored hash. The comparison takes the same time for any token,
    /// so an attempt learns nothing from how long it took; differing lengths answer at once,
    /// which tells an attempt nothing it did not already send.
    /// </summary>
    public static bool Matches(string token, string expectedHash)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(expectedHash);
        // Both sides are 64 hex characters whenever the stored value is a hash made by Of, so the
        // fixed-time path is the one taken; an upper-case stored hash never matches.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Of(token)),
            Encoding.ASCII.GetBytes(expectedHash));
    }
}
