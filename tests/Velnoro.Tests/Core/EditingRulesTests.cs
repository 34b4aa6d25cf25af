using Velnoro.Core.Editing;
using Xunit;

namespace Velnoro.Tests.Core;

/// <summary>One test per editing rule: each fails if that rule's main behaviour breaks.</summary>
public class EditingRulesTests
{
    [Fact]
    public void BraceFoldingFoldsMultiLinePairsOutsideLiterals()
    {
        // The "}" in the string must not close f's brace; "g { x }" spans one line and stays unfolded.
        const string text = "f {\n  s = \"}\";\n  a [\n    1\n  ]\n}\ng { x }\n";
        Assert.Equal(
            [
                new FoldRegion(text.IndexOf('{'), text.IndexOf("}\ng") + 1, "{ … }"),
                new FoldRegion(text.IndexOf('['), text.IndexOf(']') + 1, "[ … ]"),
            ],
            BraceFoldingScanner.Scan(text));
        Assert.Single(BraceFoldingScanner.Scan(text, maxRegions: 1));
    }

    [Fact]
    public void BracketMatcherPairsTheBracketAtTheCaretByDepth()
    {
        static (int, int)? Match(string t, int caret, int maxScan = 50000) =>
            BracketMatcher.FindMatch(i => t[i], t.Length, caret, maxScan);
        const string text = "f(a[1], (b))";
        Assert.Equal((1, 11), Match(text, 1));    // opener right of the caret, inner pairs skipped
        Assert.Equal((1, 11), Match(text, 12));   // closer left of the caret
        Assert.Equal((3, 5), Match(text, 5));
        Assert.Equal((8, 10), Match(text, 8));
        Assert.Equal((2, 4), Match("a)(b)", 2));  // the right char wins over the left one
        Assert.Null(Match("(a", 0));
        Assert.Null(Match("ab", 1));
        Assert.Null(Match("(ab)", 0, maxScan: 3));
        Assert.Equal((0, 3), Match("(ab)", 0, maxScan: 4));
    }

    [Fact]
    public void FoldPlanSparesOnlyALoneRootSection()
    {
        Assert.Equal([1, 2], FoldPlan.ToFold([(0, 10), (1, 3), (5, 8)]));
        Assert.Equal([0, 1], FoldPlan.ToFold([(0, 3), (5, 8)]));
        Assert.Equal([0, 1], FoldPlan.ToFold([(0, 5), (0, 5)]));
    }

    [Fact]
    public void IndentationDetectorPicksTabsOrTheLargestCommonStep()
    {
        Assert.Equal(new IndentStyle(true, 4), IndentationDetector.Detect("a\n\tb\n  c\n\td"));
        Assert.Equal(new IndentStyle(true, 4), IndentationDetector.Detect("\ta\n  b"));   // a tie goes to tabs
        Assert.Equal(new IndentStyle(false, 4), IndentationDetector.Detect("x\n    a\n        b\n    c"));
        Assert.Equal(new IndentStyle(false, 2), IndentationDetector.Detect("x\n  a\n    b"));
        // 10 of 11 indents (≥ 90%) are multiples of 4; 8 of 9 are not enough.
        Assert.Equal(new IndentStyle(false, 4), IndentationDetector.Detect(string.Concat(Enumerable.Repeat("    a\n", 10)) + "  b"));
        Assert.Equal(new IndentStyle(false, 2), IndentationDetector.Detect(string.Concat(Enumerable.Repeat("    a\n", 8)) + "  b"));
        Assert.Equal(new IndentStyle(false, 2), IndentationDetector.Detect("a\n  b\n\tc\n\td", maxLines: 2));
        Assert.Null(IndentationDetector.Detect("plain\n   \n"));
    }

    [Fact]
    public void LineOpsKeepTheNewlineConventionAndTrailingBreak()
    {
        Assert.Equal("a\r\nb\r\nc\r\n", LineOps.SortAscending("b\r\nc\r\na\r\n"));
        Assert.Equal("c\nb\na", LineOps.SortDescending("b\na\nc"));
        Assert.Equal("a\nb\n", LineOps.SortUnique("b\na\nb\n"));
        Assert.Equal("b\na\n", LineOps.RemoveDuplicateLines("b\na\nb\n"));
        Assert.Equal("a\nb", LineOps.RemoveEmptyLines("a\n  \n\nb"));
        Assert.Equal("a\nb\n", LineOps.TrimTrailingWhitespace("a  \nb\t\n"));
        Assert.Equal("a b", LineOps.JoinLines(" a \n\n b "));
        Assert.Equal("\t  x\n\ty\nz\tq", LineOps.ConvertIndentation("      x\n    y\nz\tq", toTabs: true, 4));
        Assert.Equal("    x\n        y", LineOps.ConvertIndentation(" \tx\n\t\ty", toTabs: false, 4));
        Assert.Equal("", LineOps.RemoveEmptyLines("\n\n"));
    }

    [Fact]
    public void SelectionExtenderGrowsToTheSmallestStrictlyLargerCandidate()
    {
        const string text = "x = foo(bar, \"baz qux\");";
        (int, int)? sel = (15, 0);   // caret inside "baz"
        var steps = new List<(int, int)>();
        while ((sel = SelectionExtender.Extend(text, sel.Value.Item1, sel.Value.Item2)) is { } next)
            steps.Add(next);
        Assert.Equal(
            [
                (14, 3),    // baz
                (14, 7),    // baz qux
                (13, 9),    // "baz qux"
                (8, 14),    // bracket content
                (7, 16),    // with the brackets
                (4, 19),    // the call with its callee
                (0, 24),    // the line
            ],
            steps);
        // Between two strings, the closing quote of one and the opening quote of the next pair
        // with nothing: the bracket content comes next.
        Assert.Equal((2, 11), SelectionExtender.Extend("f(\"a\", x, \"b\")", 7, 1));
    }

    [Fact]
    public void TextOperandFindsWordsAndTrimsProseAroundUrls()
    {
        Assert.Equal((0, 5), TextOperand.WordAt("hello world", 5));   // the end of a run counts
        Assert.Equal((0, 8), TextOperand.WordAt("foo_bar1", 3));
        Assert.Null(TextOperand.WordAt("a  b", 2));

        const string text = "see (http://x.org/a_(b)). Next http://y.org/p.";
        int x = text.IndexOf("http://x");
        int y = text.IndexOf("http://y");
        Assert.Equal((x, "http://x.org/a_(b)".Length), TextOperand.UrlAt(text, x + 8));
        Assert.Equal((y, "http://y.org/p".Length), TextOperand.UrlAt(text, y + "http://y.org/p".Length));
        Assert.Null(TextOperand.UrlAt(text, 1));
        Assert.Null(TextOperand.UrlAt("plain words", 3));
    }

    [Fact]
    public void ScrollCoalescerAccumulatesUntilTaken()
    {
        var s = new ScrollCoalescer();
        Assert.False(s.TryTake(out _, out _));
        s.Add(1, 2);
        s.Add(-1, 3);
        Assert.True(s.HasPending);
        Assert.True(s.TryTake(out double dx, out double dy));
        Assert.Equal((0.0, 5.0), (dx, dy));
        Assert.False(s.HasPending);
        s.Add(0, 0);   // a zero sum is still an event
        Assert.True(s.TryTake(out _, out _));
        s.Add(4, 4);
        s.Reset();
        Assert.False(s.TryTake(out dx, out dy));
        Assert.Equal((0.0, 0.0), (dx, dy));
    }
}
