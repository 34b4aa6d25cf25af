using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Velnoro.Core.Text;

namespace Velnoro.Core.Formatting;

/// <summary>
/// Pretty-prints a whole document (Format JSON / Format XML). Invalid input throws a
/// <see cref="FormatException"/> whose message the status bar shows as is. The result keeps the
/// text's own line ending rather than the platform's.
/// </summary>
public static class DocumentFormatter
{
    /// <summary>The JSON indented by two spaces. Strings and numbers keep their spelling.</summary>
    public static string FormatJson(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            using var stream = new MemoryStream();
            // The relaxed encoder leaves non-ASCII, '<', '&' and the like as they are, not as \u escapes.
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                doc.WriteTo(writer);
            return Eol.Convert(Encoding.UTF8.GetString(stream.ToArray()), Eol.Detect(text));
        }
        catch (JsonException e)
        {
            throw new FormatException("Not valid JSON: " + e.Message, e);
        }
    }

    /// <summary>The XML indented by two spaces, its declaration (if any) kept on the first line.</summary>
    public static string FormatXml(string text)
    {
        try
        {
            var doc = XDocument.Parse(text);
            // XDocument.ToString leaves the declaration out, so it is put back by hand.
            string body = (doc.Declaration is { } decl ? decl + "\n" : "") + doc;
            return Eol.Convert(body, Eol.Detect(text));
        }
        catch (XmlException e)
        {
            throw new FormatException("Not valid XML: " + e.Message, e);
        }
    }
}
