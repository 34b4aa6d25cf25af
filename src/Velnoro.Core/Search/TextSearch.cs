using System;
using System.Collections.Generic;

namespace Velnoro.Core.Search;

/// <summary>Plain-text find (Find All, Replace All across the open files).</summary>
public static class TextSearch
{
    /// <summary>
    /// The non-overlapping occurrences of <paramref name="query"/> in <paramref name="text"/>, in
    /// order, at most <paramref name="max"/> of them. Non-overlapping, so Replace All can apply them
    /// back to front without one edit shifting another. Comparison is ordinal (ignoring case when
    /// <paramref name="matchCase"/> is false), so a hit is always exactly the query's length.
    /// </summary>
    public static IEnumerable<TextMatch> FindAll(string text, string query, bool matchCase, int max)
    {
        // An empty query would match at every offset without moving on.
        if (query.Length == 0)
            yield break;
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int found = 0, at = text.IndexOf(query, comparison);
             at >= 0 && found < max;
             found++, at = text.IndexOf(query, at + query.Length, comparison))
            yield return new TextMatch(at, query.Length);
    }
}
