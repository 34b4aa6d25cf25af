using System;
using System.Linq;
using System.Text;

namespace Velnoro.Core.Text;

/// <summary>
/// The encodings a document can be read and written in, by the names the app shows: "UTF-8",
/// "UTF-8 BOM", "UTF-16 LE", "UTF-16 BE", "Windows-1252". An unknown name is treated as "UTF-8".
/// </summary>
public static class DoomEncodings
{
    // Windows-1252 is not built into .NET (Core); its code page comes from this provider.
    static DoomEncodings() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    /// <summary>The BOM-marked names, in the order <see cref="Decode"/> tries their BOMs.</summary>
    private static readonly string[] BomNames = ["UTF-8 BOM", "UTF-16 LE", "UTF-16 BE"];

    /// <summary>
    /// The encoding for <paramref name="name"/>, and whether files in it start with its BOM. A
    /// character it cannot hold is written as <c>?</c>: the explicit fallback also keeps 1252 from
    /// its default best-fit mapping, which would quietly turn "ā" into "a".
    /// </summary>
    private static (Encoding Encoding, bool Bom) Resolve(string name)
    {
        (int codePage, bool bom) = name switch
        {
            "UTF-8 BOM" => (65001, true),
            "UTF-16 LE" => (1200, true),
            "UTF-16 BE" => (1201, true),
            "Windows-1252" => (1252, false),
            _ => (65001, false),
        };
        return (Encoding.GetEncoding(codePage, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback), bom);
    }

    /// <summary>Detects and decodes: a BOM first, then strict UTF-8, else Windows-1252 (which takes any bytes).</summary>
    public static (string Text, string Encoding) Decode(byte[] bytes)
    {
        foreach (string name in BomNames)
            if (bytes.AsSpan().StartsWith(Resolve(name).Encoding.GetPreamble()))
                return (DecodeAs(bytes, name), name);
        try
        {
            return (StrictUtf8.GetString(bytes), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            return (DecodeAs(bytes, "Windows-1252"), "Windows-1252");
        }
    }

    /// <summary>
    /// Decodes in the named encoding. A BOM name skips its BOM; plain "UTF-8" keeps a BOM as U+FEFF,
    /// so the text writes back byte for byte.
    /// </summary>
    public static string DecodeAs(byte[] bytes, string name)
    {
        var (encoding, bom) = Resolve(name);
        byte[] preamble = encoding.GetPreamble();
        int skip = bom && bytes.AsSpan().StartsWith(preamble) ? preamble.Length : 0;
        return encoding.GetString(bytes, skip, bytes.Length - skip);
    }

    /// <summary>
    /// How many characters the named encoding cannot hold: the <c>?</c>s a lossy save adds, counted
    /// as those the round trip gains. Counted in UTF-16 chars, as they are written: an emoji has no
    /// 1252 byte and becomes "??". In the UTF encodings only lone surrogates fail.
    /// </summary>
    public static int CountUnencodable(string text, string name) =>
        DecodeAs(EncodeLossy(text, name), name).Count(c => c == '?') - text.Count(c => c == '?');

    /// <summary>The bytes to save: the BOM for BOM names, then the text, unencodable characters as <c>?</c>.</summary>
    public static byte[] EncodeLossy(string text, string name)
    {
        var (encoding, bom) = Resolve(name);
        byte[] preamble = bom ? encoding.GetPreamble() : [];
        return [.. preamble, .. encoding.GetBytes(text)];
    }
}
