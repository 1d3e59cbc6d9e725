using System.Diagnostics.CodeAnalysis;

namespace Dorvalix.Plugins.Klarna.Api;

/// <summary>
/// Tells whether a string is an address the plugin may call and a customer may be
/// sent to.
/// </summary>
internal static class KlarnaAddress
{
    /// <summary>The longest address accepted.</summary>
    public const int MaxLength = 2048;

    /// <summary>
    /// True when the value is an absolute address with the https scheme and no
    /// user information, and it holds no control character. That matters
    /// wherever the value is rendered or logged. It does not prove that the page
    /// behind the address is Klarna's, only that a customer may be sent there.
    /// </summary>
    /// <param name="address">The value to test; may be null.</param>
    public static bool IsHttps([NotNullWhen(true)] string? address)
    {
        if (address is null || address.Length == 0 || address.Length > MaxLength)
        {
            return false;
        }

        // Control characters are checked on the raw string, before parsing, because the raw string
        // is what gets rendered or logged.
        if (address.Any(char.IsControl))
        {
            return false;
        }

        return Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo);
    }
}
