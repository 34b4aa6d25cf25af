/*
 * Checks that JSON and XML reformatting indents by two spaces, copies values as written, and turns
 * malformed input into FormatException.
 */
using Velnoro.Core.Formatting;
using Xunit;

namespace Velnoro.Tests.Core;

public class FormattingTests
{
    [Fact]
    public void JsonIsIndentedKeepingSpellingAndLineEnding()
    {
        // The input's CRLF is reused for every output line, 2.50 keeps its trailing zero, and é<&
        // stays unescaped.
        Assert.Equal("{\r\n  \"a\": [\r\n    1,\r\n    2.50\r\n  ],\r\n  \"b\": \"é<&\"\r\n}",
            DocumentFormatter.FormatJson("{\"a\":[1,2.50],\r\n\"b\":\"é<&\"}"));
        Assert.Throws<FormatException>(() => DocumentFormatter.FormatJson("{\"a\":"));
        // Single-quoted names are rejected as well as truncated input.
        Assert.Throws<FormatException>(() => DocumentFormatter.FormatJson("{'a':1}"));
    }

    [Fact]
    public void XmlIsIndentedKeepingItsDeclaration()
    {
        Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<r>\n  <a x=\"1\">t</a>\n  <b />\n</r>",
            DocumentFormatter.FormatXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<r><a x=\"1\">t</a>   <b/></r>"));
        // No declaration is added when the input has none, and the whitespace between elements is
        // replaced by the indentation.
        Assert.Equal("<r>\n  <b />\n</r>", DocumentFormatter.FormatXml("<r>\n<b/></r>"));
        var e = Assert.Throws<FormatException>(() => DocumentFormatter.FormatXml("<a><b></a>"));
        // The message names the format, so a caller can tell which parser failed.
        Assert.Contains("XML", e.Message);
    }
}
