using System;
using System.Text;

namespace Velnoro.Core.Text;

/// <summary>Base64 of text through its UTF-8 bytes (the Encode/Decode selection transforms).</summary>
public static class Base64
{
    public static string Encode(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    /// <summary>The decoded text, or null when <paramref name="s"/> is not Base64 or its bytes are not UTF-8.</summary>
    public static string? TryDecode(string s)
    {
        try
        {
            return StrictUtf8.GetString(Convert.FromBase64String(s.Trim()));
        }
        catch (Exception e) when (e is FormatException or DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>Throws on invalid bytes instead of writing U+FFFD, so binary data is refused.</summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
}
