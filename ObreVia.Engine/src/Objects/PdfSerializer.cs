/*
 * Turns PdfObject values into PDF syntax on a Stream. Write switches on the object kind and
 * recurses into arrays, dictionaries and stream dictionaries, while Number, WriteName and
 * WriteString apply the escaping each token needs. Serialize wraps Write and returns the bytes
 * from a memory stream. Writing a stream first sets /Length on the stream's own dictionary to the
 * data size, so the written length always matches the data. Object kinds with no case in the
 * switch, such as PdfKeyword, produce no output.
 */
using System.Globalization;
using System.Text;

namespace ObreVia.Engine.Objects;

/// <summary>
/// Writes objects in PDF syntax. Numbers are written plainly—the serializer
/// never produces exponential notation, which strict readers reject.
/// </summary>
public static class PdfSerializer
{
    public static byte[] Serialize(PdfObject value)
    {
        using var stream = new MemoryStream();
        Write(stream, value);
        return stream.ToArray();
    }

    public static void Write(Stream output, PdfObject value)
    {
        switch (value)
        {
            case PdfNull:
                Ascii(output, "null");
                break;
            case PdfBoolean boolean:
                Ascii(output, boolean.Value ? "true" : "false");
                break;
            case PdfNumber number:
                Ascii(output, Number(number));
                break;
            case PdfString text:
                WriteString(output, text.Bytes, text.IsHex);
                break;
            case PdfName name:
                WriteName(output, name.Value);
                break;
            case PdfArray array:
                // Array items are separated by single spaces; dictionary entries need no separator
                // because each key starts with the / delimiter.
                output.WriteByte((byte)'[');
                for (var i = 0; i < array.Count; i++)
                {
                    if (i > 0)
                    {
                        output.WriteByte((byte)' ');
                    }
                    Write(output, array[i]);
                }
                output.WriteByte((byte)']');
                break;
            case PdfDictionary dictionary:
                Ascii(output, "<<");
                foreach (var entry in dictionary.Entries)
                {
                    WriteName(output, entry.Key);
                    output.WriteByte((byte)' ');
                    Write(output, entry.Value);
                }
                Ascii(output, ">>");
                break;
            case PdfStream stream:
                // This changes the caller's PdfStream dictionary, replacing any earlier /Length
                // with the byte count; for example, 120 data bytes give /Length 120.
                stream.Dictionary["Length"] = new PdfNumber(stream.Data.LongLength);
                Write(output, stream.Dictionary);
                // The newlines before the data and before endstream are not counted in /Length.
                Ascii(output, "\nstream\n");
                output.Write(stream.Data);
                Ascii(output, "\nendstream");
                break;
            case PdfReference reference:
                Ascii(output, $"{reference.Number} {reference.Generation} R");
                break;
            case PdfRaw raw:
                // Raw bytes bypass all escaping and are written exactly as they are.
                output.Write(raw.Bytes);
                break;
        }
    }

    /// <summary>Plain decimal, never "1.5E-07".</summary>
    public static string Number(PdfNumber number)
    {
        if (number.IsInteger)
        {
            return number.Long.ToString(CultureInfo.InvariantCulture);
        }
        var value = number.Value;
        // Values within 1e-9 of a whole number and under 1e15 in size are written as integers,
        // e.g. 2.9999999999 becomes 3.
        if (Math.Abs(value - Math.Round(value)) < 0.000000001 && Math.Abs(value) < 1e15)
        {
            return ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }
        // Otherwise at most six decimals are written, with no exponent: 0.1234567 gives 0.123457
        // and 1.5E-07 gives 0; a tiny negative value formats as -0, which is turned into 0.
        var text = value.ToString("0.######", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// Writes a name, escaping anything outside the usual regular range.
    /// </summary>
    public static void WriteName(Stream output, string name)
    {
        output.WriteByte((byte)'/');
        foreach (var b in Encoding.Latin1.GetBytes(name))
        {
            // Bytes below 33, above 126, # and every delimiter are written as #XX in uppercase
            // hex, e.g. "A B" becomes /A#20B, which the parser decodes back.
            var needsEscape = b < 33 || b > 126 || b is (byte)'#' or (byte)'%' or (byte)'(' or (byte)')'
                or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
            if (needsEscape)
            {
                Ascii(output, $"#{b:X2}");
            }
            else
            {
                output.WriteByte(b);
            }
        }
    }

    public static void WriteString(Stream output, byte[] bytes, bool hexadecimal)
    {
        if (hexadecimal)
        {
            output.WriteByte((byte)'<');
            foreach (var b in bytes)
            {
                // Hex form writes two uppercase digits per byte with no spacing.
                Ascii(output, b.ToString("X2", CultureInfo.InvariantCulture));
            }
            output.WriteByte((byte)'>');
            return;
        }

        // The literal form escapes only parentheses and backslash, so unbalanced parentheses still
        // read back; CR and LF become \r and \n, so line breaks inside the string are not treated
        // as line endings.
        output.WriteByte((byte)'(');
        foreach (var b in bytes)
        {
            switch (b)
            {
                case (byte)'(' or (byte)')' or (byte)'\\':
                    output.WriteByte((byte)'\\');
                    output.WriteByte(b);
                    break;
                case 0x0D:
                    Ascii(output, "\\r");
                    break;
                case 0x0A:
                    Ascii(output, "\\n");
                    break;
                default:
                    output.WriteByte(b);
                    break;
            }
        }
        output.WriteByte((byte)')');
    }

    /// <summary>
    /// Writes a file header: the version line, then a comment with high bytes so that transfer
    /// tools treat the file as binary.
    /// </summary>
    public static void Header(Stream output, string version)
    {
        Ascii(output, "%PDF-" + version + "\n");
        output.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
    }

    public static void Ascii(Stream output, string text)
    {
        // Encoding.ASCII turns any non-ASCII character into '?', so such characters do not survive
        // this method.
        var bytes = Encoding.ASCII.GetBytes(text);
        output.Write(bytes);
    }
}
