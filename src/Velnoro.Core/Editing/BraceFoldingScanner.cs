using System.Collections.Generic;

namespace Velnoro.Core.Editing;

/// <summary>
/// Brace-structure folding ranges for the C# / D / C / JS / JSON family: one region per <c>{ ... }</c> and
/// <c>[ ... ]</c> pair that spans more than one line, folded as <c>{ … }</c> / <c>[ … ]</c>. Braces inside
/// string, char, or template literals are ignored.
/// </summary>
public static class BraceFoldingScanner
{
    /// <summary>
    /// Scans <paramref name="text"/> and returns its region pairs, capped at <paramref name="maxRegions"/>
    /// (further pairs are not stored). The list is sorted by start offset.
    /// </summary>
    public static List<FoldRegion> Scan(string text, int maxRegions = 20000)
    {
        var regions = new List<FoldRegion>();
        // Each entry is one still-open bracket: its char, its offset, and its 0-based line, so a
        // close can tell whether the pair spans lines.
        var stack = new Stack<(char Open, int Start, int StartLine)>();
        int line = 0;
        char literal = '\0';
        bool escaped = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Newlines are counted even inside a literal, so an unclosed string still keeps line
            // numbers right for later pairs.
            if (ch == '\n')
            {
                line++;
                continue;
            }
            if (literal != '\0')
            {
                // Inside a "..."/'...'/`...` literal: a backslash hides the next char, the closing char
                // resumes code. An unterminated literal at EOF just swallows the text.
                if (escaped) escaped = false;
                else if (ch == '\\') escaped = true;
                else if (ch == literal) literal = '\0';
                continue;
            }
            switch (ch)
            {
                // Apostrophes open a literal too, so one in a comment hides brackets up to the
                // next apostrophe.
                case '"' or '\'' or '`':
                    literal = ch;   // strings / chars / template literals: brackets inside are text
                    break;
                case '[' or '{':
                    stack.Push((ch, i, line));
                    break;
                case ']' or '}':
                    if (stack.Count > 0)
                    {
                        var open = stack.Peek();
                        if ((ch == '}' && open.Open == '{') || (ch == ']' && open.Open == '['))
                        {
                            stack.Pop();  // a closer that doesn't match the innermost opener is skipped
                            // A pair counts as one region only when it spans lines; single-line ones stay unfolded.
                            if (line > open.StartLine && regions.Count < maxRegions)
                            {
                                string placeholder = open.Open == '{' ? "{ … }" : "[ … ]";
                                // The end is exclusive: for "{\n}" at offset 0 the region is [0,
                                // 3).
                                regions.Add(new FoldRegion(open.Start, i + 1, placeholder));
                            }
                        }
                    }
                    break;
            }
        }
        // Pairs are added when they close, so inner ones come first; sorting puts outer pairs
        // before the ones they hold.
        regions.Sort((a, b) => a.Start.CompareTo(b.Start));
        return regions;
    }
}
