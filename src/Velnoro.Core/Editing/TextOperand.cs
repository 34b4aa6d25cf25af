using System;

namespace Velnoro.Core.Editing;

/// <summary>
/// Pure, immutable operand queries over a text and an offset: which URL or maximal word run the point sits
/// in, so "what is under the cursor" has ONE answer.
/// </summary>
public static class TextOperand
{
    /// <summary>Longest token length scanned on either side of the point (a safety bound).</summary>
    private const int MaxToken = 4096;

    /// <summary>Prose punctuation that can COME AFTER a URL without being part of it (sentence dots, ellipsis, quotes).</summary>
    private const string TrailingProse = ".,;:!?…'\"";

    /// <summary>Whether a character is part of a word (letters, digits, underscore).</summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// The maximal word run containing or just before <paramref name="offset"/>, as (start, length);
    /// null when the point is not adjacent to a word char. A point AT the end of a run counts.
    /// </summary>
    public static (int Start, int Length)? WordAt(string text, int offset)
    {
        if (offset < 0 || offset > text.Length)
            return null;
        // Off a word char, the char before is used, so a caret just after "abc" still finds "abc".
        if (offset >= text.Length || !IsWordChar(text[offset]))
        {
            if (offset == 0 || !IsWordChar(text[offset - 1]))
                return null;
            offset -= 1;
        }

        int start = offset;
        while (start > 0 && IsWordChar(text[start - 1]))
            start--;
        int end = offset;
        while (end < text.Length && IsWordChar(text[end]))
            end++;
        return (start, end - start);
    }

    /// <summary>
    /// The maximal whitespace-free token containing or adjacent to <paramref name="offset"/>, as
    /// (start, end-exclusive); null when it runs past <see cref="MaxToken"/> on either side.
    /// </summary>
    private static (int Start, int End)? TokenAt(string text, int offset)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        offset = Math.Clamp(offset, 0, text.Length);

        // A point sitting at the start of a token is AT it; only step back when the char under the
        // point is blank (on whitespace, or just past the token's end).
        int anchor = offset;
        // Example: the caret at 3 in "abc def" sits on a space, so it steps back onto "abc".
        if (anchor >= text.Length || char.IsWhiteSpace(text[anchor]))
        {
            if (anchor == 0 || char.IsWhiteSpace(text[anchor - 1]))
                return null;
            anchor -= 1;
        }

        int start = anchor;
        int scanLimit = Math.Max(0, anchor - MaxToken);
        while (start > scanLimit && !char.IsWhiteSpace(text[start - 1]))
            start--;
        // Token longer than the scan bound: without this the point could fall outside the "token"
        // and report a match it isn't in.
        if (start > 0 && !char.IsWhiteSpace(text[start - 1]))
            return null;

        int end = anchor;
        int scanEnd = Math.Min(text.Length, anchor + MaxToken);
        while (end < scanEnd && !char.IsWhiteSpace(text[end]))
            end++;
        // Same bound going forward: a token running past the scan end returns null.
        if (end < text.Length && !char.IsWhiteSpace(text[end]))
            return null;

        return (start, end);
    }

    /// <summary>
    /// The earliest "http://" or "https://" index within <paramref name="token"/> (case-insensitive);
    /// -1 means no URL-start scheme is present.
    /// </summary>
    private static int IndexOfScheme(ReadOnlySpan<char> token)
    {
        int https = token.IndexOf("https://".AsSpan(), StringComparison.OrdinalIgnoreCase);
        int http = token.IndexOf("http://".AsSpan(), StringComparison.OrdinalIgnoreCase);
        if (https < 0)
            return http;
        if (http < 0)
            return https;
        return Math.Min(https, http);
    }

    /// <summary>
    /// Trims trailing sentence punctuation and unbalanced bracket closers from text[start..end),
    /// returning the trimmed end: prose between a URL and a sentence dot, a closing paren, or a quote
    /// belongs to the prose. Balanced closers stay (e.g. Wikipedia's "Foo_(bar)" URLs).
    /// </summary>
    private static int TrimTrailing(string text, int start, int end)
    {
        while (end > start)
        {
            char c = text[end - 1];
            // Prose chars are trimmed even between brackets, so "x)." loses the dot first and then
            // the ')' is checked.
            if (TrailingProse.Contains(c))
            {
                end--;
                continue;
            }

            char? open = OpenerOf(c);
            if (open is null)
                break;

            // Balance is checked over the whole URL so far; a closer that matches an opener inside
            // the URL stays.
            if (IsBalanced(text, start, end, open.Value, c))
                break;

            end--;
        }

        return end;
    }

    /// <summary>The opening bracket a closing paren/bracket/brace/angle matches, or null for any other char.</summary>
    private static char? OpenerOf(char c) => c switch
    {
        ')' => '(',
        ']' => '[',
        '}' => '{',
        '>' => '<',
        _ => null,
    };

    /// <summary>
    /// Whether the <paramref name="open"/>/<paramref name="close"/> brackets in text[start..end) are balanced
    /// (no closer before its opener, none left open): then the trailing closer belongs to the URL.
    /// </summary>
    private static bool IsBalanced(string text, int start, int end, char open, char close)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            char c = text[i];
            if (c == open)
                depth++;
            else if (c == close && --depth < 0)
                return false;
        }
        return depth == 0;
    }

    /// <summary>
    /// The http(s):// URL under/before the point. Finds the earliest https/http scheme in the whitespace-free
    /// token, which covers URLs buried mid-token like "(http://example.com/)" written in prose. The URL runs
    /// to the token's end, then trailing prose punctuation and unbalanced closers are trimmed: balanced
    /// brackets (Wikipedia's "Foo_(bar)" URLs) and the host's trailing slash stay; unbalanced closers
    /// ("(see http://x/)") and prose dots after a file extension ("Foo.htm.") do not. Null when the point
    /// lies outside the URL.
    /// </summary>
    public static (int Start, int Length)? UrlAt(string text, int offset)
    {
        if (TokenAt(text, offset) is not var (tokenStart, tokenEnd))
            return null;

        string token = text[tokenStart..tokenEnd];
        int schemeIndex = IndexOfScheme(token);
        if (schemeIndex < 0)
            return null;

        int urlStart = tokenStart + schemeIndex;
        int urlEnd = TrimTrailing(text, urlStart, tokenEnd);
        // A URL made only of trimmable chars ends up empty and gives null.
        if (urlEnd <= urlStart)
            return null;
        // The end counts as inside, so a caret just after the last URL char still finds the URL.
        return offset >= urlStart && offset <= urlEnd ? (urlStart, urlEnd - urlStart) : null;
    }
}
