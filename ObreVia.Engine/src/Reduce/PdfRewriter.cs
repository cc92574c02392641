/*
 * Builds a PDF file from objects whose numbers follow their order of insertion, starting at 1.
 * Reserve hands out a number with a null placeholder that Set fills later. Save writes the header
 * and then streams, raw objects and Plain objects directly. It packs the remaining objects into
 * Flate object streams of up to 100 objects each, then writes a cross-reference stream and the
 * startxref trailer. When Security is set, each object written directly is encrypted with its own
 * number. An object stream is encrypted as a whole, and the cross-reference stream is never
 * encrypted.
 */
using System.IO.Compression;
using System.Text;
using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Reduce;

/// <summary>
/// Writes a set of objects as a complete file with a cross-reference stream.
/// </summary>
/// <remarks>
/// Objects other than streams, raw objects and those listed in <see cref="Plain"/> are packed into
/// compressed object streams when <see cref="UseObjectStreams"/> is set. Objects listed in
/// <see cref="Plain"/> are never encrypted.
/// </remarks>
internal sealed class PdfRewriter
{
    private const int ObjectsPerStream = 100;

    private readonly List<PdfObject> _objects = new();

    public StandardSecurity? Security { get; init; }

    public PdfDictionary Trailer { get; } = new();

    public HashSet<int> Plain { get; } = new();

    public string Version { get; init; } = "1.7";

    public bool UseObjectStreams { get; init; } = true;

    public int Count => _objects.Count;

    public PdfReference Reserve()
    {
        // The number is the list count after the add, so the first reserved or added object is 1.
        _objects.Add(PdfNull.Instance);
        return new PdfReference(_objects.Count, 0);
    }

    public PdfReference Add(PdfObject value)
    {
        _objects.Add(value);
        return new PdfReference(_objects.Count, 0);
    }

    public void Set(PdfReference reference, PdfObject value)
    {
        // Object numbers are one-based, while list positions are zero-based.
        _objects[reference.Number - 1] = value;
    }

    public byte[] Save()
    {
        var output = new MemoryStream();
        PdfSerializer.Ascii(output, "%PDF-" + Version + "\n%");
        // These high bytes, all above 127, follow the "%" and mark the file as binary.
        output.Write(new byte[] { 0xE2, 0xE3, 0xCF, 0xD3, 0x0A });

        var count = _objects.Count;
        // Row 0 is the head of the free list, with generation 65535. The capacity allows one row
        // per object, one per object stream and room for the cross-reference row.
        var rows = new List<(int Type, long Field2, int Field3)>(count + count / ObjectsPerStream + 3) { (0, 0L, 65535) };
        for (var index = 0; index < count; index++)
        {
            // Each object starts with a placeholder free row, which is overwritten below.
            rows.Add((0, 0L, 0));
        }

        // Objects that can live inside an object stream are collected first, everything else is written directly
        var packed = new List<int>();
        for (var number = 1; number <= count; number++)
        {
            var value = _objects[number - 1];
            if (UseObjectStreams && value is not PdfStream && value is not PdfRaw && !Plain.Contains(number))
            {
                packed.Add(number);
            }
            else
            {
                // Type 1 rows hold the byte offset where the object starts.
                rows[number] = (1, output.Position, 0);
                WriteObject(output, number, Plain.Contains(number) ? value : Encrypted(value, number));
            }
        }

        // Object streams and then the cross-reference stream take the numbers after the last
        // object. For example, 250 packed objects out of 250 give streams 251, 252 and 253, and
        // the cross-reference stream gets 254.
        var next = count + 1;
        for (var start = 0; start < packed.Count; start += ObjectsPerStream)
        {
            var batch = packed.GetRange(start, Math.Min(ObjectsPerStream, packed.Count - start));
            var streamNumber = next++;
            var body = new MemoryStream();
            var header = new StringBuilder();
            for (var index = 0; index < batch.Count; index++)
            {
                // A newline separates each object from the previous one, so that adjacent tokens
                // do not run together.
                if (index > 0)
                {
                    body.WriteByte((byte)'\n');
                }
                // The header lists pairs of object number and offset, where the offset counts from
                // the start of the body.
                header.Append(batch[index]).Append(' ').Append(body.Position).Append(' ');
                PdfSerializer.Write(body, _objects[batch[index] - 1]);
                // Type 2 rows hold the containing stream number and the object's index within that
                // stream.
                rows[batch[index]] = (2, streamNumber, index);
            }

            var headerBytes = Encoding.ASCII.GetBytes(header.ToString());
            // The data is the header followed by the body, so "First" is the header length.
            var data = new byte[headerBytes.Length + body.Length];
            headerBytes.CopyTo(data, 0);
            body.ToArray().CopyTo(data, headerBytes.Length);

            var dictionary = new PdfDictionary
            {
                ["Type"] = new PdfName("ObjStm"),
                ["N"] = new PdfNumber((long)batch.Count),
                ["First"] = new PdfNumber((long)headerBytes.Length),
                ["Filter"] = new PdfName("FlateDecode"),
            };
            // Rows for new objects are appended in number order, so the row index still matches
            // the object number.
            rows.Add((1, output.Position, 0));
            // Packed objects are not encrypted one by one; encryption is applied to the whole
            // stream.
            WriteObject(output, streamNumber, Encrypted(new PdfStream(dictionary, Deflate(data, CompressionLevel.SmallestSize)), streamNumber));
        }

        var xrefNumber = next++;
        var xrefOffset = output.Position;
        rows.Add((1, xrefOffset, 0));

        // Width of the offset column: the fewest bytes that hold the largest offset
        var largest = rows.Max(row => row.Field2);
        var offsetWidth = 1;
        while (offsetWidth < 8 && largest >= 1L << (8 * offsetWidth))
        {
            offsetWidth++;
        }

        // Each row holds one type byte, the offset field and two bytes for the third field.
        var rowLength = 1 + offsetWidth + 2;
        var table = new byte[rows.Count * rowLength];
        for (var index = 0; index < rows.Count; index++)
        {
            var (type, field2, field3) = rows[index];
            var at = index * rowLength;
            table[at] = (byte)type;
            for (var shift = 0; shift < offsetWidth; shift++)
            {
                // Offsets are written big-endian, most significant byte first.
                table[at + 1 + shift] = (byte)(field2 >> (8 * (offsetWidth - 1 - shift)));
            }
            // The third field is two bytes big-endian, so 65535 becomes FF FF.
            table[at + 1 + offsetWidth] = (byte)(field3 >> 8);
            table[at + 2 + offsetWidth] = (byte)field3;
        }

        var xref = new PdfDictionary
        {
            ["Type"] = new PdfName("XRef"),
            ["Size"] = new PdfNumber((long)rows.Count),
        };
        // Trailer entries are copied after Type and Size, so they can replace those two. W, Filter
        // and DecodeParms are set afterwards, so they always win.
        foreach (var (key, entry) in Trailer.Entries)
        {
            xref[key] = entry;
        }
        xref["W"] = new PdfArray(new PdfObject[] { new PdfNumber(1L), new PdfNumber((long)offsetWidth), new PdfNumber(2L) });
        xref["Filter"] = new PdfName("FlateDecode");
        // Predictor 12 is the PNG Up predictor, which matches PngUp, and Columns is the
        // unpredicted row length.
        xref["DecodeParms"] = new PdfDictionary
        {
            ["Predictor"] = new PdfNumber(12L),
            ["Columns"] = new PdfNumber((long)rowLength),
        };
        // The cross-reference stream is written without going through Encrypted.
        WriteObject(output, xrefNumber, new PdfStream(xref, Deflate(PngUp(table, rowLength), CompressionLevel.SmallestSize)));

        PdfSerializer.Ascii(output, $"startxref\n{xrefOffset}\n%%EOF\n");
        return output.ToArray();
    }

    private static void WriteObject(Stream output, int number, PdfObject value)
    {
        PdfSerializer.Ascii(output, $"{number} 0 obj\n");
        PdfSerializer.Write(output, value);
        PdfSerializer.Ascii(output, "\nendobj\n");
    }

    /// <summary>
    /// Applies the PNG "Up" predictor to each row of the table.
    /// </summary>
    private static byte[] PngUp(byte[] table, int rowLength)
    {
        var rowCount = table.Length / rowLength;
        var result = new byte[rowCount * (rowLength + 1)];
        for (var row = 0; row < rowCount; row++)
        {
            var target = row * (rowLength + 1);
            var source = row * rowLength;
            // Each output row starts with filter byte 2, the PNG Up filter.
            result[target] = 2;
            for (var column = 0; column < rowLength; column++)
            {
                // The first row is taken against zeros, so it passes through unchanged.
                var above = row > 0 ? table[source - rowLength + column] : 0;
                // The subtraction wraps modulo 256. For example, 0x01 under 0x03 becomes 0xFE.
                result[target + 1 + column] = (byte)(table[source + column] - above);
            }
        }
        return result;
    }

    internal static byte[] Deflate(byte[] data, CompressionLevel level)
    {
        var output = new MemoryStream();
        // The stream is left open so that disposing it flushes the compressed data and output can
        // still be read afterwards.
        using (var zlib = new ZLibStream(output, level, true))
        {
            zlib.Write(data);
        }
        return output.ToArray();
    }

    private PdfObject Encrypted(PdfObject value, int number)
    {
        var security = Security;
        if (security is null)
        {
            return value;
        }

        // Strings and stream data are encrypted with the object number and generation 0. Arrays
        // and dictionaries are rebuilt recursively, and any other value, such as a name, a number
        // or a reference, is returned as it is.
        switch (value)
        {
            case PdfString text:
                return new PdfString(security.EncryptString(text.Bytes, number, 0), text.IsHex);
            case PdfArray array:
                return new PdfArray(array.Items.Select(item => Encrypted(item, number)));
            case PdfDictionary dictionary:
            {
                // Signature contents are left as they are
                var type = (dictionary["Type"] as PdfName)?.Value;
                var signature = type == "Sig" || type == "DocTimeStamp";
                var result = new PdfDictionary();
                foreach (var (key, entry) in dictionary.Entries)
                {
                    // Only the Contents entry of a Sig or DocTimeStamp dictionary is skipped; all
                    // its other entries are still encrypted.
                    result[key] = signature && key == "Contents" ? entry : Encrypted(entry, number);
                }
                return result;
            }
            case PdfStream stream:
                // The stream dictionary is also passed through Encrypted, so any strings in it are
                // encrypted too.
                return new PdfStream((PdfDictionary)Encrypted(stream.Dictionary, number), security.EncryptStream(stream.Data, number, 0));
            default:
                return value;
        }
    }
}
