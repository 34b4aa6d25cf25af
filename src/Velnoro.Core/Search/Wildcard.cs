using System.IO.Enumeration;

namespace Velnoro.Core.Search;

/// <summary>File-rail filters written as wildcards: <c>*</c> any run of chars, <c>?</c> one char.</summary>
public static class Wildcard
{
    /// <summary>Whether the filter holds a wildcard; otherwise it is a plain substring filter.</summary>
    public static bool LooksLikePattern(string filter) => filter.AsSpan().IndexOfAny('*', '?') >= 0;

    /// <summary>Whether <paramref name="pattern"/> matches the whole of <paramref name="name"/>, ignoring case.</summary>
    public static bool IsMatch(string pattern, string name) =>
        FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true);
}
