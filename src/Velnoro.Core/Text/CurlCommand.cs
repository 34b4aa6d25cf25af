using System.Collections.Generic;
using System.Linq;

namespace Velnoro.Core.Text;

/// <summary>Builds the one-line <c>curl</c> command of the curl dialog, quoted for POSIX shells.</summary>
public static class CurlCommand
{
    /// <summary>
    /// Wraps <paramref name="s"/> in POSIX single quotes, where nothing is special except the quote
    /// itself, which is closed, escaped and reopened: <c>it's</c> → <c>'it'\''s'</c>.
    /// </summary>
    public static string Quote(string s) => "'" + s.Replace("'", @"'\''") + "'";

    /// <summary>
    /// <c>curl [-X METHOD] [-H 'Name: value']... 'url'</c>. GET is curl's own default, so it is not
    /// spelled out. With <paramref name="bearer"/> an <c>Authorization: Bearer &lt;token&gt;</c> header
    /// is written with the placeholder: the app never handles the token, the user types it in.
    /// Headers with a blank name are left out (the dialog's empty rows).
    /// </summary>
    public static string Build(string method, string url, bool bearer, IEnumerable<(string Name, string Value)> headers)
    {
        var parts = new List<string> { "curl" };
        if (method != "GET")
            parts.Add("-X " + method);
        if (bearer)
            parts.Add("-H " + Quote("Authorization: Bearer <token>"));
        parts.AddRange(headers.Where(h => !string.IsNullOrWhiteSpace(h.Name))
            .Select(h => "-H " + Quote($"{h.Name.Trim()}: {h.Value}")));
        parts.Add(Quote(url));
        return string.Join(' ', parts);
    }
}
