/*
 * Pins down the text helpers with exact-value checks: line-ending detection and conversion,
 * encoding detection with lossy re-encoding, POSIX quoting for curl commands, and Base64 through
 * UTF-8.
 */
using System.Text;
using Velnoro.Core.Text;
using Xunit;

namespace Velnoro.Tests.Core;

public class TextTests
{
    [Fact]
    public void EolDetectsTheFirstBreakAndConvertsOnlyCrlfAndLf()
    {
        // Only the first break decides, so the later "\n" here doesn't change the CRLF result, and
        // the reverse holds on the next line.
        Assert.Equal("CRLF", Eol.Detect("a\r\nb\nc"));
        Assert.Equal("LF", Eol.Detect("a\nb\r\nc"));
        // With no break at all, the given fallback is returned.
        Assert.Equal("CRLF", Eol.Detect("one line", "CRLF"));
        Assert.Equal(Eol.PlatformDefault, Eol.Detect(""));
        Assert.Equal(OperatingSystem.IsWindows() ? "CRLF" : "LF", Eol.PlatformDefault);

        // Form feed and U+2028 pass through untouched; only "\r\n" and "\n" are rewritten.
        Assert.Equal("a\r\nb\r\nc\f", Eol.Convert("a\r\nb\nc\f", "CRLF"));
        Assert.Equal("a\nb\nc\u2028", Eol.Convert("a\r\nb\nc\u2028", "LF"));
    }

    [Fact]
    public void EncodingsAreDetectedBomFirstThenUtf8Then1252()
    {
        Assert.Equal(("A", "UTF-8 BOM"), DoomEncodings.Decode([0xEF, 0xBB, 0xBF, 0x41]));
        Assert.Equal(("A", "UTF-16 LE"), DoomEncodings.Decode([0xFF, 0xFE, 0x41, 0x00]));
        Assert.Equal(("A", "UTF-16 BE"), DoomEncodings.Decode([0xFE, 0xFF, 0x00, 0x41]));
        Assert.Equal(("café", "UTF-8"), DoomEncodings.Decode(Encoding.UTF8.GetBytes("café")));
        // A lone 0xE9 is not valid UTF-8, so decoding falls back to Windows-1252, where 0x80 reads
        // as "€".
        Assert.Equal(("café €", "Windows-1252"), DoomEncodings.Decode([0x63, 0x61, 0x66, 0xE9, 0x20, 0x80]));
        // Plain UTF-8 keeps a BOM as U+FEFF, so it is written back byte for byte.
        Assert.Equal("\uFEFFA", DoomEncodings.DecodeAs([0xEF, 0xBB, 0xBF, 0x41], "UTF-8"));
        Assert.Equal("é", DoomEncodings.DecodeAs([0xE9], "Windows-1252"));
    }

    [Fact]
    public void UnencodableCharsAreCountedAndWrittenAsQuestionMarks()
    {
        // "ā" and the emoji's two chars have no 1252 byte; "€" has, and a real "?" is not a loss.
        Assert.Equal(3, DoomEncodings.CountUnencodable("a€ā😀?", "Windows-1252"));
        // The emoji is two chars, so "ā😀" yields three 0x3F bytes: one for "ā" and two for the
        // emoji.
        Assert.Equal([0x3F, 0x3F, 0x3F], DoomEncodings.EncodeLossy("ā😀", "Windows-1252"));
        Assert.Equal(0, DoomEncodings.CountUnencodable("a€ā😀?", "UTF-8"));
        Assert.Equal(1, DoomEncodings.CountUnencodable("x\uD800", "UTF-16 BE"));   // lone surrogate

        // No best-fit: "ā" must not quietly become "a".
        Assert.Equal([0x3F, 0x80], DoomEncodings.EncodeLossy("ā€", "Windows-1252"));
        // Encodings named with a BOM write it before the text.
        Assert.Equal([0xEF, 0xBB, 0xBF, 0x41], DoomEncodings.EncodeLossy("A", "UTF-8 BOM"));
        Assert.Equal([0xFE, 0xFF, 0x00, 0x41], DoomEncodings.EncodeLossy("A", "UTF-16 BE"));
        Assert.Equal([0x41], DoomEncodings.EncodeLossy("A", "UTF-8"));
        Assert.Equal(("ü", "UTF-16 LE"), DoomEncodings.Decode(DoomEncodings.EncodeLossy("ü", "UTF-16 LE")));
    }

    [Fact]
    public void CurlCommandQuotesForPosixShells()
    {
        // The single quote closes the quoted run, is escaped, and the run reopens.
        Assert.Equal(@"'it'\''s'", CurlCommand.Quote("it's"));
        // Passing true adds the Authorization placeholder first, and a header whose name is blank
        // is left out.
        Assert.Equal(
            @"curl -X POST -H 'Authorization: Bearer <token>' -H 'Accept: application/json' -H 'X-Note: it'\''s' 'https://x.org/a?b=1&c'",
            CurlCommand.Build("POST", "https://x.org/a?b=1&c", true, [("Accept", "application/json"), (" ", "dropped"), ("X-Note", "it's")]));
        // A GET request gets no -X option.
        Assert.Equal("curl 'https://x.org'", CurlCommand.Build("GET", "https://x.org", false, [("", "")]));
    }

    [Fact]
    public void Base64GoesThroughUtf8AndRefusesNonText()
    {
        Assert.Equal("w6k=", Base64.Encode("é"));
        Assert.Equal("é", Base64.TryDecode(" w6k= "));
        Assert.Null(Base64.TryDecode("not base64!"));
        // The bytes 0xFF 0xFE are not valid UTF-8, so decoding returns null.
        Assert.Null(Base64.TryDecode(Convert.ToBase64String([0xFF, 0xFE])));
    }
}
