/*
 * Covers the search helpers: substring search with a case flag and a hit limit, whole-name
 * wildcard matching with * and ?, and parsing of a since-date that can be relative or absolute.
 */
using Velnoro.Core.Search;
using Xunit;

namespace Velnoro.Tests.Core;

public class SearchTests
{
    [Fact]
    public void TextSearchHonoursCaseAndMax()
    {
        const string text = "Abc abc ABC";
        // With the case flag on, only the lowercase run at offset 4 matches; each hit records its
        // offset and length 3.
        Assert.Equal([new TextMatch(4, 3)], TextSearch.FindAll(text, "abc", true, 10));
        Assert.Equal([0, 4, 8], TextSearch.FindAll(text, "abc", false, 10).Select(m => m.Offset));
        // The last argument caps the hit count: 2 of the 3 hits here, and 0 gives none.
        Assert.Equal(2, TextSearch.FindAll(text, "abc", false, 2).Count());
        Assert.Empty(TextSearch.FindAll(text, "abc", false, 0));
        // An empty needle finds nothing rather than a hit at every offset.
        Assert.Empty(TextSearch.FindAll(text, "", false, 10));
        // Hits never overlap, so replacing them back to front is safe.
        Assert.Equal([0, 2], TextSearch.FindAll("aaaaa", "aa", true, 10).Select(m => m.Offset));
    }

    [Fact]
    public void WildcardMatchesTheWholeNameIgnoringCase()
    {
        Assert.True(Wildcard.LooksLikePattern("*.md"));
        Assert.True(Wildcard.LooksLikePattern("a?c"));
        Assert.False(Wildcard.LooksLikePattern("notes"));

        Assert.True(Wildcard.IsMatch("*.MD", "readme.md"));
        Assert.True(Wildcard.IsMatch("re?dme.md", "README.md"));
        // The pattern is anchored at both ends, so a trailing .bak or a name that only starts with
        // the pattern fails, and ? takes exactly one character.
        Assert.False(Wildcard.IsMatch("*.md", "readme.md.bak"));
        Assert.False(Wildcard.IsMatch("read", "readme"));
        Assert.False(Wildcard.IsMatch("r?adme", "rdme"));
    }

    [Fact]
    public void DateFilterUnderstandsDaysWeeksAndIsoDates()
    {
        var now = new DateTime(2026, 3, 10, 15, 30, 0);
        // today is midnight of now's date; yesterday is trimmed, matched regardless of case and
        // falls one day earlier at midnight.
        Assert.Equal(new DateTime(2026, 3, 10), DateFilter.ParseSince("today", now));
        Assert.Equal(new DateTime(2026, 3, 9), DateFilter.ParseSince(" Yesterday ", now));
        // Nd and Nw count back from now and keep its time of day, so 2w is 14 days back.
        Assert.Equal(now.AddDays(-3), DateFilter.ParseSince("3d", now));
        Assert.Equal(now.AddDays(-14), DateFilter.ParseSince("2w", now));
        // ISO dates are accepted even when later than now.
        Assert.Equal(new DateTime(2026, 12, 1), DateFilter.ParseSince("2026-12-01", now));
        Assert.Null(DateFilter.ParseSince("notes", now));
        Assert.Null(DateFilter.ParseSince("", now));
        // A unit with no number, or text that is neither a keyword, a count nor a date, gives
        // null.
        Assert.Null(DateFilter.ParseSince("d", now));
        Assert.Null(DateFilter.ParseSince("99999999d", now));   // would overflow AddDays
    }
}
