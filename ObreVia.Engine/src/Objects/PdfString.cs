using System.Text;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF string: its raw bytes, and whether it is written in hexadecimal form. As a text string it is
/// UTF-16BE after a FE FF byte order mark, otherwise PDFDocEncoding.
/// </summary>
public sealed class PdfString : PdfObject
{
    /// <summary>
    /// PDFDocEncoding differs from Latin-1 only in 0x18–0x1F and 0x80–0xA0; the other codes map to
    /// the character of the same value. The undefined codes 0x9F and 0xAD keep their Latin-1
    /// meaning.
    /// </summary>
    private static readonly char[] DocEncoding = BuildDocEncoding();

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="bytes">The string's bytes, as stored (after decryption).</param>
    /// <param name="hex">A value indicating whether the string is written in hexadecimal form.</param>
    public PdfString(byte[] bytes, bool hex = false)
    {
        Bytes = bytes;
        IsHex = hex;
    }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// Gets a value indicating whether the string is written in hexadecimal form.
    /// </summary>
    public bool IsHex { get; }

    /// <summary>
    /// Gets the bytes decoded as a text string.
    /// </summary>
    public string Text
    {
        get
        {
            if (Bytes.Length >= 2 && Bytes[0] == 0xFE && Bytes[1] == 0xFF)
            {
                // An odd trailing byte cannot form a UTF-16 unit and is left out.
                return Encoding.BigEndianUnicode.GetString(Bytes, 2, (Bytes.Length - 2) & ~1);
            }
            var chars = new char[Bytes.Length];
            for (var i = 0; i < Bytes.Length; i++) chars[i] = DocEncoding[Bytes[i]];
            return new string(chars);
        }
    }

    /// <summary>
    /// A literal text string: PDFDocEncoding when every character has a code there, otherwise
    /// UTF-16BE with a byte order mark.
    /// </summary>
    /// <param name="text">The text to encode.</param>
    public static PdfString FromText(string text)
    {
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            var code = Array.IndexOf(DocEncoding, text[i]);
            if (code < 0)
            {
                return new PdfString([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)]);
            }
            bytes[i] = (byte)code;
        }
        return new PdfString(bytes);
    }

    private static char[] BuildDocEncoding()
    {
        var table = new char[256];
        for (var i = 0; i < 256; i++) table[i] = (char)i;
        "\u02D8\u02C7\u02C6\u02D9\u02DD\u02DB\u02DA\u02DC".CopyTo(0, table, 0x18, 8);
        ("\u2022\u2020\u2021\u2026\u2014\u2013\u0192\u2044\u2039\u203A\u2212\u2030\u201E\u201C\u201D\u2018"
            + "\u2019\u201A\u2122\uFB01\uFB02\u0141\u0152\u0160\u0178\u017D\u0131\u0142\u0153\u0161\u017E").CopyTo(0, table, 0x80, 31);
        table[0xA0] = '\u20AC';
        return table;
    }
}
