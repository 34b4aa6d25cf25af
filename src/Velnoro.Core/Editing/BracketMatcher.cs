using System;

namespace Velnoro.Core.Editing;

/// <summary>
/// Bracket matching: given the caret and the character layout, find the bracket at-or-before the caret
/// and its counterpart, scanning forward (on an opener) or backward (on a closer) with depth counting.
/// The host highlights the returned pair. Pure: no IO, no clocks, no view types.
/// </summary>
public static class BracketMatcher
{
    private const string Open = "([{<";
    private const string Close = ")]}>";

    /// <summary>
    /// Finds the brackets matching the one at-or-before <paramref name="caret"/>.
    /// <paramref name="charAt"/> exposes the text by index; both candidate positions (the char
    /// right of the caret, then the one left of it) are tried. The scan is bounded by
    /// <paramref name="maxScan"/> to keep pathological nesting cheap. Returns the 0-based indexes
    /// of the opening and closing bracket, or null when the on-caret char isn't a bracket or the
    /// pair doesn't close within the bound.
    /// </summary>
    public static (int Open, int Close)? FindMatch(Func<int, char> charAt, int length, int caret,
        int maxScan = 50000)
    {
        // The char right of the caret wins over the one left of it; if it is a bracket with no
        // match, the left one is still tried.
        foreach (int probe in (ReadOnlySpan<int>)[caret, caret - 1])
        {
            if (probe < 0 || probe >= length) continue;
            char c = charAt(probe);

            int openAt = Open.IndexOf(c);
            if (openAt >= 0)
            {
                int closeIdx = ScanForward(charAt, length, probe, c, Close[openAt], maxScan);
                if (closeIdx >= 0) return (probe, closeIdx);
                continue;
            }

            int closeAt = Close.IndexOf(c);
            if (closeAt >= 0)
            {
                int openIdx = ScanBackward(charAt, probe, Open[closeAt], c, maxScan);
                if (openIdx >= 0) return (openIdx, probe);
            }
        }

        return null;
    }

    private static int ScanForward(Func<int, char> charAt, int length, int from, char open, char close,
        int maxScan)
    {
        int depth = 0;
        // The bound counts chars from the bracket itself, so with maxScan 50000 a close more than
        // 49999 chars away is not found.
        int end = Math.Min(length, from + maxScan);
        for (int i = from; i < end; i++)
        {
            char c = charAt(i);
            // Depth starts at 0 and the start bracket itself raises it to 1, so the counterpart is
            // found when depth falls back to 0.
            if (c == open) depth++;
            else if (c == close && --depth == 0) return i;
        }
        return -1;
    }

    private static int ScanBackward(Func<int, char> charAt, int from, char open, char close,
        int maxScan)
    {
        int depth = 0;
        // Mirror of ScanForward: the closer under the caret raises depth to 1 first.
        int begin = Math.Max(0, from - maxScan);
        for (int i = from; i >= begin; i--)
        {
            char c = charAt(i);
            // Only this one bracket kind is counted, so other kinds in between do not affect the
            // match.
            if (c == close) depth++;
            else if (c == open && --depth == 0) return i;
        }
        return -1;
    }
}
