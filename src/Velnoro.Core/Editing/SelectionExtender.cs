using System;

namespace Velnoro.Core.Editing;

/// <summary>
/// Expand-selection computation: given the buffer text and the current selection, return a STRICTLY larger
/// one. The host calls <see cref="Extend"/> while expand-selection is toggled on, passing the previously
/// returned selection each time, so a run of actions widens step by step.
///
/// Candidates at each step: the word under/adjacent to the caret; the quoted content of a string on the
/// caret's line, then with its quotes; the enclosing bracket pairs (plain or <c>&lt;&gt;</c>), content
/// first, then with the brackets; the enclosing call/index chain; then the selection's line(s) - without
/// leading/trailing whitespace first, then whole, without the line break. A candidate must contain the
/// selection AND exceed it; among the survivors the smallest wins.
/// </summary>
public static class SelectionExtender
{
    private const int MaxScan = 100_000;

    /// <summary>
    /// Returns the next extension, or null when there is nothing strictly larger found (the caller
    /// keeps its selection). <paramref name="start"/>/<paramref name="length"/> are a char-offset
    /// range; a bare caret (length 0) extends to its containing word-ish candidate and then
    /// beyond. Offsets outside the text are clamped inside it.
    /// </summary>
    public static (int Start, int Length)? Extend(string text, int start, int length)
    {
        if (text.Length == 0)
            return null;

        start = Math.Clamp(start, 0, text.Length);
        // The end can never come before the start, so a negative length acts as a bare caret.
        int end = Math.Clamp(start + Math.Max(0, length), start, text.Length);
        (int Start, int End)? best = null;

        // Keeps the smallest candidate that contains the selection and is strictly larger than it.
        void Consider(int s, int e)
        {
            // Rejects candidates that do not hold the whole selection, and ones equal to it, since
            // the result must be strictly larger.
            if (s < 0 || e > text.Length)
                return;
            if (s > start || e < end)
                return;
            if (s == start && e == end)
                return;
            // On a tie in size, the earlier candidate wins, so the order of the Consider calls
            // sets priority.
            if (best is { } current && e - s >= current.End - current.Start)
                return;
            best = (s, e);
        }

        if (TextOperand.WordAt(text, start) is { } word)
            Consider(word.Start, word.Start + word.Length);

        // This line's extent, without its break (LF or CRLF).
        int lineStart = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        // The line end is searched from the selection end, so for a multi-line selection lineStart
        // and lineEnd lie on different lines.
        int lineEnd = text.IndexOf('\n', Math.Min(end, text.Length));
        if (lineEnd < 0)
            lineEnd = text.Length;
        // For CRLF text the '\r' before the '\n' is left out, so a line candidate never takes half
        // a line break.
        int lineEndNoBreak = lineEnd > lineStart && lineEnd - 1 < text.Length && lineEnd >= 1
            && text[lineEnd - 1] == '\r' ? lineEnd - 1 : lineEnd;

        // The quoted content the selection sits in: the NEAREST quote before the selection on its line
        // pairs with the first one after the selection end, which must lie on the same line (stray quotes
        // must not mis-pair across lines).
        foreach (char quote in "\"'`")
        {
            // The count start - lineStart limits the backward search to this line. Example: line
            // at 10, start 15, searches 14 down to 10.
            int open = start > lineStart ? text.LastIndexOf(quote, start - 1, start - lineStart) : -1; // previous on THIS line
            // Only an opening quote starts a string: the quotes of this kind before it on the line
            // must pair up, else it closes an earlier string.
            if (open < 0 || text.AsSpan(lineStart, open - lineStart).Count(quote) % 2 != 0)
                continue;
            // The search starts past the opening quote, so an empty selection right after it
            // cannot pair that quote with itself.
            int close = text.IndexOf(quote, Math.Max(end, open + 1));
            if (close >= 0 && close <= lineEndNoBreak)
            {
                Consider(open + 1, close);    // quoted content
                Consider(open, close + 1);    // the quotes too
            }
        }

        ConsiderBrackets(text, start, end, Consider);

        ConsiderChain(text, start, end, Consider);

        int scanStart = lineStart;
        while (scanStart < lineEndNoBreak && char.IsWhiteSpace(text[scanStart]))
            scanStart++;
        int scanEnd = lineEndNoBreak;
        while (scanEnd > scanStart && char.IsWhiteSpace(text[scanEnd - 1]))
            scanEnd--;

        Consider(scanStart, scanEnd);
        Consider(lineStart, lineEndNoBreak);

        // The line candidates above cover only the span from the first line's start to the last
        // line's end, so this extends to the full line.
        if (end > lineEnd) // multi-line selection: cover every logical line it touches
        {
            int lastLineEnd = text.IndexOf('\n', end);
            if (lastLineEnd < 0)
                lastLineEnd = text.Length;
            Consider(lineStart, lastLineEnd);
        }

        return best is { } b ? (b.Start, b.End - b.Start) : null;
    }

    /// <summary>
    /// The enclosing bracket pair(s) (plain brackets and &lt;&gt;): scan left for an opener whose balanced
    /// close lies at or after the selection end, then keep going outward, up to six pairs. Each pair offers
    /// its content, then itself with the brackets.
    /// </summary>
    private static void ConsiderBrackets(string text, int start, int end, Action<int, int> consider)
    {
        Dictionary<char, char> closes = new() { [')'] = '(', [']'] = '[', ['}'] = '{', ['>'] = '<' };
        Dictionary<char, char> opens = new() { ['('] = ')', ['['] = ']', ['{'] = '}', ['<'] = '>' };
        Dictionary<char, int> unmatched = new() { ['('] = 0, ['['] = 0, ['{'] = 0, ['<'] = 0 };
        int found = 0;
        // At most six pairs are offered, going outward, within MaxScan chars before the selection.
        for (int i = start - 1, scanLimit = Math.Max(0, start - MaxScan); i >= scanLimit && found < 6; i--)
        {
            char c = text[i];
            if (closes.TryGetValue(c, out char open))
            {
                // A closer passed while scanning left belongs to a pair that lies fully before the
                // selection, so it is counted to skip its opener.
                unmatched[open]++;                                              // another one opening after i
            }
            else if (opens.TryGetValue(c, out char close))
            {
                if (unmatched[c] > 0)
                {
                    unmatched[c]--;                                              // closed by an opener after i
                }
                else
                {
                    int closeIndex = ScanForward(text, i, c, close);
                    // The pair must reach the selection end; an opener whose pair closes inside
                    // the selection does not enclose it.
                    if (closeIndex >= end)
                    {
                        consider(i + 1, closeIndex);                              // content
                        consider(i, closeIndex + 1);                              // with the brackets
                        found++;
                    }
                }
            }
        }
    }

    /// <summary>The depth-balanced close after <paramref name="open"/>, scanning at most <see cref="MaxScan"/> chars.</summary>
    private static int ScanForward(string text, int from, char open, char close)
    {
        int depth = 0, scanEnd = Math.Min(text.Length, from + MaxScan);
        for (int i = from; i < scanEnd; i++)
        {
            if (text[i] == open)
                depth++;
            else if (text[i] == close && --depth == 0)
                return i;
        }
        return -1;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// The enclosing call/index chain: the callee name before a selection that starts on an opening
    /// <c>(</c>/<c>[</c>, the dot-chain segment before a selection that follows a <c>.</c>, and an
    /// identifier run selection together with the balanced <c>()</c>/<c>[]</c> run right after it.
    /// </summary>
    private static void ConsiderChain(string text, int start, int end, Action<int, int> consider)
    {
        // Parsed as (text[start] is '(' or '[') && IsWordChar(...) because 'is' patterns bind
        // tighter than '&&'.
        if (start > 0 && start < text.Length && text[start] is '(' or '[' && IsWordChar(text[start - 1]))
        {
            int nameStart = start - 1;
            while (nameStart > 0 && IsWordChar(text[nameStart - 1]))
                nameStart--;
            consider(nameStart, end); // the call's callee plus its argument list
        }

        // Requires start > 1 so there is a char before the dot to start the segment from.
        if (start > 1 && text[start - 1] is '.')
        {
            if (SegmentStartBackward(text, start - 2) is { } chainStart)
            {
                consider(chainStart, end);
            }
        }

        if (end < text.Length && text[end] is '(' or '[')                        // unit through its parens
            if (IsIdentifierRun(text, start, end) && MatchForward(text, end) is { } matchClose && matchClose >= 0)
                consider(start, matchClose + 1);
    }

    /// <summary>Letters, digits, and the underscore: the identifier-run alphabet this file assumes.</summary>
    private static bool IsIdentifierRun(string text, int start, int end)
    {
        for (int i = start; i < end; i++)
            if (!IsWordChar(text[i]))
                return false;
        return start < end;
    }

    /// <summary>The start of the dot-chain segment ending at <paramref name="i"/>.</summary>
    private static int? SegmentStartBackward(string text, int i)
    {
        if (i < 0)
            return null;
        // A closing bracket takes the whole bracket group plus the name before it, e.g. "foo(x)"
        // in "foo(x).bar".
        if (text[i] is ')' or ']' or '}')
        {
            int open = MatchBackward(text, i);
            if (open < 0)
                return null;
            int begin = open;
            while (begin > 0 && IsWordChar(text[begin - 1]))
                begin--;
            return begin; // callee/index head plus its arguments
        }
        if (IsWordChar(text[i]))
        {
            int begin = i;
            while (begin > 0 && IsWordChar(text[begin - 1]))
                begin--;
            return begin;
        }
        return null;
    }

    /// <summary>The balanced close for the bracket at <paramref name="openIndex"/>, or -1.</summary>
    private static int MatchForward(string text, int openIndex)
    {
        char close = text[openIndex] switch
        {
            '(' => ')',
            '[' => ']',
            '{' => '}',
            '<' => '>',
            _ => '\0',
        };
        if (close == '\0')
            return -1;
        return ScanForward(text, openIndex, text[openIndex], close);
    }

    /// <summary>The balanced open for the bracket at <paramref name="closeIndex"/>, scanning at most <see cref="MaxScan"/> chars back, or -1.</summary>
    private static int MatchBackward(string text, int closeIndex)
    {
        char open = text[closeIndex] switch
        {
            ')' => '(',
            ']' => '[',
            '}' => '{',
            '>' => '<',
            _ => '\0',
        };
        if (open == '\0')
            return -1;
        char close = text[closeIndex];
        int depth = 0;
        int begin = Math.Max(0, closeIndex - MaxScan);
        for (int i = closeIndex; i >= begin; i--)
        {
            if (text[i] == close)
                depth++;
            else if (text[i] == open && --depth == 0)
                return i;
        }
        return -1;
    }
}
