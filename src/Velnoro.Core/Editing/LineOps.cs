using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Velnoro.Core.Editing;

/// <summary>
/// Whole-text line transforms (Sort Lines, Unique Lines, Remove Empty Lines, Trim Trailing Whitespace,
/// Join Lines): stateless, the document's line structure in, the rewritten text out.
/// </summary>
public static class LineOps
{
    public static string SortAscending(string text) => Rejoin(text, lines => lines.OrderBy(l => l, StringComparer.Ordinal));

    public static string SortDescending(string text) => Rejoin(text, lines => lines.OrderByDescending(l => l, StringComparer.Ordinal));

    /// <summary>
    /// Distinct runs before sorting and uses the default comparer, which for strings is ordinal.
    /// </summary>
    public static string SortUnique(string text) => Rejoin(text, lines => lines.Distinct().OrderBy(l => l, StringComparer.Ordinal));

    /// <summary>
    /// Keeps the first copy of each line, in the lines' original order.
    /// </summary>
    public static string RemoveDuplicateLines(string text) => Rejoin(text, lines => lines.Distinct());

    /// <summary>
    /// Lines that hold only whitespace count as empty too.
    /// </summary>
    public static string RemoveEmptyLines(string text) => Rejoin(text, lines => lines.Where(l => l.Trim().Length > 0));

    public static string TrimTrailingWhitespace(string text) => Rejoin(text, lines => lines.Select(l => l.TrimEnd()));

    /// <summary>Joins all lines into one, blank ones dropped, with single spaces.</summary>
    public static string JoinLines(string text) =>
        Rejoin(text, lines => new[] { string.Join(' ', lines.Select(l => l.Trim()).Where(l => l.Length > 0)) });

    /// <summary>
    /// Re-indents every line's leading whitespace: to tabs (each <paramref name="indentSize"/> columns)
    /// or to spaces (each tab expanded to <paramref name="indentSize"/> columns). Only the line's
    /// LEADING run is rewritten; tabs mid-line are content.
    /// </summary>
    public static string ConvertIndentation(string text, bool toTabs, int indentSize)
    {
        // A size of 0 or less would divide by zero in the column maths, so it is raised to 1.
        indentSize = Math.Max(1, indentSize);
        return Rejoin(text, lines => lines.Select(line =>
        {
            int i = 0, cols = 0;
            while (i < line.Length && (line[i] == '\t' || line[i] == ' '))
            {
                // A tab moves to the next tab stop. Example: size 4, " \t" gives 1 then 4 columns,
                // not 5.
                cols += line[i] == '\t' ? indentSize - (cols % indentSize) : 1;
                i++;
            }
            if (i == 0)
                return line;

            var sb = new StringBuilder();
            if (toTabs)
            {
                sb.Append('\t', cols / indentSize);
                // Columns that do not fill a whole tab stay as spaces: 6 columns at size 4 give
                // one tab and two spaces.
                sb.Append(' ', cols % indentSize);
            }
            else
            {
                sb.Append(' ', cols);
            }
            return sb.Append(line, i, line.Length - i).ToString();
        }));
    }

    /// <summary>
    /// Splits <paramref name="text"/> into lines (CRLF-aware), applies the transform, and rejoins with
    /// the document's own newline convention. A trailing newline is restored, so the operation never
    /// changes whether the file ends with one.
    /// </summary>
    private static string Rejoin(string text, Func<IReadOnlyList<string>, IEnumerable<string>> transform)
    {
        if (text.Length == 0)
            return text;

        // One CRLF anywhere makes the whole result CRLF, so mixed line endings come out all CRLF.
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        string normalized = text.Replace("\r\n", "\n");
        bool trailingNewline = normalized.EndsWith('\n');
        // The last newline is taken off so it does not split into an empty last line that a sort
        // would move.
        if (trailingNewline)
            normalized = normalized[..^1];

        string rejoined = string.Join(newline, transform(normalized.Split('\n')));
        // If the transform leaves no text, the trailing newline is not added back, so the result
        // is "" instead of a lone newline.
        return trailingNewline && rejoined.Length > 0 ? rejoined + newline : rejoined;
    }
}
