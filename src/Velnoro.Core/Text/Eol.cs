using System;

namespace Velnoro.Core.Text;

/// <summary>Line-ending names ("CRLF", "LF"): what a text uses, and rewriting it to another.</summary>
public static class Eol
{
    /// <summary>The ending new documents get: "CRLF" on Windows, else "LF".</summary>
    public static string PlatformDefault => OperatingSystem.IsWindows() ? "CRLF" : "LF";

    /// <summary>
    /// The ending of the text's first line break; <paramref name="fallback"/> (default
    /// <see cref="PlatformDefault"/>) when it has none. A lone CR is not counted as a break.
    /// </summary>
    public static string Detect(string text, string? fallback = null)
    {
        int lf = text.IndexOf('\n');
        if (lf < 0)
            return fallback ?? PlatformDefault;
        return lf > 0 && text[lf - 1] == '\r' ? "CRLF" : "LF";
    }

    /// <summary>
    /// Rewrites every CRLF and LF to the ending <paramref name="name"/> names. Only these two are
    /// touched (not string.ReplaceLineEndings, which would also rewrite form feeds and U+2028).
    /// </summary>
    public static string Convert(string text, string name)
    {
        string lf = text.Replace("\r\n", "\n");
        return name == "CRLF" ? lf.Replace("\n", "\r\n") : lf;
    }
}
