using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoro.Core.Editing;

/// <summary>
/// The indentation a file uses, derived from its text: tabs when at least as many lines start with tabs as
/// with spaces, otherwise spaces in the largest step (8, 4, then 2) that divides at least 90% of the space
/// indents - falling back to four spaces when none does. Pure: the prefix samples in, the settled style out.
/// </summary>
public static class IndentationDetector
{
    /// <summary>
    /// Detects <paramref name="text"/>'s indentation. Only the first lines and leading characters are
    /// examined - <paramref name="maxLines"/> and <paramref name="maxChars"/> bound a pathological file -
    /// and null when they carry no indentation at all.
    /// </summary>
    public static IndentStyle? Detect(string text, int maxLines = 200, int maxChars = 20000)
    {
        int tabLines = 0;
        var spaceRuns = new List<int>();   // each space-indented line's indent width
        int next;
        // The range runs to the earlier of maxChars and the end of the text, and at most maxLines
        // lines, blank ones included.
        for (int lines = 0, start = 0, end = Math.Min(text.Length, maxChars); start < end && lines < maxLines; start = next + 1, lines++)
        {
            next = text.IndexOf('\n', start);
            // A line cut by the maxChars limit ends at that limit.
            if (next < 0 || next > end)
                next = end;
            if (next <= start)
                continue;
            int i = start;
            while (i < next && (text[i] == '\t' || text[i] == ' '))
                i++;
            if (i >= next)
                continue;                     // whitespace-only line: says nothing about the style
            // Only the first char decides: a line starting with a tab counts as tabbed even if
            // spaces follow.
            if (text[start] == '\t')
                tabLines++;
            else if (text[start] == ' ')
            {
                int width = 0;
                for (int j = start; j < next && text[j] == ' '; j++)
                    width++;
                spaceRuns.Add(width);
            }
        }
        if (tabLines == 0 && spaceRuns.Count == 0)
            return null;
        // A tie goes to tabs; tab width is reported as 4 because tabs carry no width.
        if (tabLines >= spaceRuns.Count)
            return new IndentStyle(UseTabs: true, Size: 4);
        foreach (int step in new[] { 8, 4, 2 })
            if (spaceRuns.Count(c => c % step == 0) >= spaceRuns.Count * 0.9)
                return new IndentStyle(UseTabs: false, Size: step);
        return new IndentStyle(UseTabs: false, Size: 4);
    }
}
