using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// Serializes PDF objects.
/// </summary>
public static class PdfSerializer
{
    /// <summary>
    /// Performs the serialize operation.
    /// </summary>
    /// <param name="value">The value to evaluate or store.</param>
    public static byte[] Serialize(PdfObject value)
    {
        using var stream = new MemoryStream();
        Write(stream, value);
        return stream.ToArray();
    }

    /// <summary>
    /// Performs the write operation.
    /// </summary>
    /// <param name="output">The output stream that receives the serialized data.</param>
    /// <param name="value">The value to evaluate or store.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity", Justification = "The PDF writer handles every supported PDF value type in one recursive method.")]
    public static void Write(Stream output, PdfObject value)
    {
        // Types not matched here write nothing at all.
        switch (value)
        {
            case PdfNull: Ascii(output, "null"); break;
            case PdfBoolean item: Ascii(output, item.Value ? "true" : "false"); break;
            case PdfNumber item: Ascii(output, Number(item)); break;
            case PdfString item: WriteString(output, item.Bytes, item.IsHex); break;
            case PdfName item: WriteName(output, item.Value); break;
            case PdfArray item:
                output.WriteByte((byte)'[');
                for (var index = 0; index < item.Count; index++)
                {
                    // A single space separates items; a leading separator is not needed after '['.
                    if (index > 0) output.WriteByte((byte)' ');
                    Write(output, item[index]);
                }

                output.WriteByte((byte)']');
                break;
            case PdfDictionary item:
                Ascii(output, "<<");
                foreach (var entry in item.Entries)
                {
                    // No separator follows a value before the next key; this relies on each value
                    // ending in, or each name starting with, a delimiter such as '/'.
                    WriteName(output, entry.Key);
                    output.WriteByte((byte)' ');
                    Write(output, entry.Value);
                }

                Ascii(output, ">>");
                break;
            case PdfStream item:
                // Length is set from the actual data just before writing, so a stale or indirect
                // Length in the dictionary is always replaced, and the stream's dictionary is
                // mutated as a side effect.
                item.Dictionary["Length"] = new PdfNumber(item.Data.LongLength);
                Write(output, item.Dictionary);
                // Newline after "stream" is required; the parser skips one CR and/or LF there
                // before data starts.
                Ascii(output, "\nstream\n");
                output.Write(item.Data);
                // The leading newline keeps data ending in a non-whitespace byte from running into
                // the keyword; it is not counted in Length.
                Ascii(output, "\nendstream");
                break;
            case PdfReference item: Ascii(output, $"{item.Number} {item.Generation} R"); break;
            case PdfRaw item: output.Write(item.Bytes); break;
        }
    }

    /// <summary>
    /// Performs the number operation.
    /// </summary>
    /// <param name="number">The number value to use.</param>
    public static string Number(PdfNumber number)
    {
        if (number.IsInteger) return number.Long.ToString(CultureInfo.InvariantCulture);
        var value = number.Value;
        // Reals within 1e-9 of a whole number below 1e15 print as integers, e.g. 2.9999999999
        // becomes "3"; the magnitude limit keeps the long cast in range.
        if (Math.Abs(value - Math.Round(value)) < 0.000000001 && Math.Abs(value) < 1000000000000000) return ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        // At most six decimals, e.g. 0.1234567 becomes "0.123457"; values that round to zero at
        // this precision could print "-0", which is normalised next.
        var text = value.ToString("0.######", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// Performs the write name operation.
    /// </summary>
    /// <param name="output">The output stream that receives the serialized data.</param>
    /// <param name="name">The name or identifier for the operation.</param>
    public static void WriteName(Stream output, string name)
    {
        output.WriteByte((byte)'/');
        // Latin-1 maps each char to one byte; chars above U+00FF cannot be represented in a name.
        foreach (var value in Encoding.Latin1.GetBytes(name))
        {
            // Whitespace, non-printing bytes, '#' and every PDF delimiter must be written as #XX,
            // e.g. a space becomes "#20", or the name would end early or misparse.
            var escape = value < 33 || value > 126 || value is (byte)'#' or (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';
            if (escape) Ascii(output, $"#{value:X2}");
            else output.WriteByte(value);
        }
    }

    /// <summary>
    /// Performs the write string operation.
    /// </summary>
    /// <param name="output">The output stream that receives the serialized data.</param>
    /// <param name="bytes">The binary data being processed.</param>
    /// <param name="hex">A value indicating whether hexadecimal PDF string syntax is used.</param>
    public static void WriteString(Stream output, byte[] bytes, bool hex)
    {
        if (hex)
        {
            output.WriteByte((byte)'<');
            // Uppercase two-digit hex per byte, so an empty array writes "<>".
            foreach (var value in bytes) Ascii(output, value.ToString("X2", CultureInfo.InvariantCulture));
            output.WriteByte((byte)'>');
            return;
        }

        output.WriteByte((byte)'(');
        foreach (var value in bytes)
        {
            switch (value)
            {
                // Parentheses are always escaped, so the written string never depends on them
                // being balanced.
                case (byte)'(': case (byte)')': case (byte)'\\':
                    output.WriteByte((byte)'\\');
                    output.WriteByte(value);
                    break;
                // CR and LF are escaped because a reader converts raw end-of-line bytes inside
                // literal strings to a single LF, which would alter the data.
                case 13: Ascii(output, "\\r"); break;
                case 10: Ascii(output, "\\n"); break;
                default: output.WriteByte(value); break;
            }
        }

        output.WriteByte((byte)')');
    }

    /// <summary>
    /// Executes the ascii operation.
    /// </summary>
    /// <param name="output">The output stream that receives the serialized data.</param>
    /// <param name="text">The text to inspect or transform.</param>
    public static void Ascii(Stream output, string text) => output.Write(Encoding.ASCII.GetBytes(text));
}
