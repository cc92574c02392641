/*
 * Builds small PDFs from one fixed object set: catalog 1, page tree 2, page 3, deflated content
 * stream 4, and Info 5. Classic hands the set to PdfRewrite with a trailer and optional
 * encryption. Streamed lays the bytes out by hand: the non-stream objects are packed into one
 * object stream, the content stream is written directly, and a cross-reference stream indexes
 * both. Title and Content read back the two values every test compares.
 */
using System.Text;
using ObreVia.Engine.Objects;

namespace ObreVia.Tests.Objects;

/// <summary>
/// Small PDFs built in code: one page showing "Hello" and an Info dictionary titled "Title".
/// </summary>
internal static class TestPdf
{
    /// <summary>
    /// Each call builds a new dictionary, so one caller's PDF never shares objects with another's.
    /// </summary>
    public static Dictionary<int, PdfObject> Objects() => new()
    {
        [1] = new PdfDictionary { ["Type"] = new PdfName("Catalog"), ["Pages"] = new PdfReference(2, 0) },
        [2] = new PdfDictionary { ["Type"] = new PdfName("Pages"), ["Kids"] = new PdfArray([new PdfReference(3, 0)]), ["Count"] = new PdfNumber(1) },
        [3] = new PdfDictionary { ["Type"] = new PdfName("Page"), ["Parent"] = new PdfReference(2, 0), ["Contents"] = new PdfReference(4, 0) },
        [4] = new PdfStream(new PdfDictionary { ["Filter"] = new PdfName("FlateDecode") }, StreamFilters.Deflate("BT (Hello) Tj ET"u8.ToArray())),
        [5] = new PdfDictionary { ["Title"] = PdfString.FromText("Title") },
    };

    /// <summary>A classic cross-reference table, encrypted when a handler is given.</summary>
    public static byte[] Classic((StandardSecurity Handler, PdfDictionary Encrypt)? security = null, byte[]? id = null)
    {
        var objects = Objects();
        var trailer = new PdfDictionary { ["Root"] = new PdfReference(1, 0), ["Info"] = new PdfReference(5, 0) };
        // Without an id both ID elements are 16 zero bytes. Encrypted callers pass the id their
        // handler was created with.
        id ??= new byte[16];
        trailer["ID"] = new PdfArray([new PdfString(id, hex: true), new PdfString(id, hex: true)]);
        // PdfRewrite fetches objects by number through the lambda; a number outside the set gives
        // null.
        return new PdfRewrite(n => objects.GetValueOrDefault(n)).Write(trailer, "1.7", security?.Handler, security?.Encrypt);
    }

    /// <summary>Every dictionary in one object stream, indexed by a cross-reference stream.</summary>
    public static byte[] Streamed()
    {
        var objects = Objects();
        var output = new MemoryStream();
        PdfSerializer.Header(output, "1.5");
        // Streams cannot sit inside an object stream, so only the dictionaries are packed.
        var packed = objects.Where(pair => pair.Value is not PdfStream).ToList();
        var body = new MemoryStream();
        var header = new StringBuilder();
        foreach (var (number, value) in packed)
        {
            // Each pair is an object number and its offset within body, which the reader counts
            // from First.
            header.Append($"{number} {body.Position} ");
            PdfSerializer.Write(body, value);
            // The space separates one packed object from the next.
            body.WriteByte((byte)' ');
        }
        // With objects 1 to 5, the object stream is number 6 and the cross-reference stream is 7.
        var objectStream = objects.Keys.Max() + 1;
        var xref = objectStream + 1;
        // Row types are 0 for free, 1 for a byte offset, and 2 for an object stream number plus an
        // index. The sorted dictionary keeps the rows in object order 0 to 7, matching the default
        // index range of 0 to Size.
        var rows = new SortedDictionary<int, (int Type, long Field, int Index)> { [0] = (0, 0, 0) };
        for (var i = 0; i < packed.Count; i++) rows[packed[i].Key] = (2, objectStream, i);
        void Write(int number, PdfObject value)
        {
            // The offset is recorded before the "n 0 obj" line, because the row must point at that
            // line.
            rows[number] = (1, output.Position, 0);
            PdfSerializer.Ascii(output, $"{number} 0 obj\n");
            PdfSerializer.Write(output, value);
            PdfSerializer.Ascii(output, "\nendobj\n");
        }
        foreach (var (number, value) in objects.Where(pair => pair.Value is PdfStream)) Write(number, value);
        var headerBytes = Encoding.ASCII.GetBytes(header.ToString());
        // First is the header length, so packed offsets count from just after the number pairs.
        Write(objectStream, new PdfStream(new PdfDictionary
        {
            ["Type"] = new PdfName("ObjStm"), ["N"] = new PdfNumber(packed.Count), ["First"] = new PdfNumber(headerBytes.Length),
            ["Filter"] = new PdfName("FlateDecode"),
        }, StreamFilters.Deflate([.. headerBytes, .. body.ToArray()])));
        var start = output.Position;
        // The cross-reference stream lists itself, at the offset where its own object line begins.
        rows[xref] = (1, start, 0);
        // W is [1 2 1]: a type byte, a big-endian 16-bit field and an index byte. The layout only
        // holds while every offset and object stream number is below 65536.
        var table = rows.Values.SelectMany(row => new[] { (byte)row.Type, (byte)(row.Field >> 8), (byte)row.Field, (byte)row.Index }).ToArray();
        PdfSerializer.Ascii(output, $"{xref} 0 obj\n");
        PdfSerializer.Write(output, new PdfStream(new PdfDictionary
        {
            ["Type"] = new PdfName("XRef"), ["Size"] = new PdfNumber(xref + 1), ["Root"] = new PdfReference(1, 0),
            ["Info"] = new PdfReference(5, 0), ["W"] = new PdfArray([new PdfNumber(1), new PdfNumber(2), new PdfNumber(1)]),
            ["Filter"] = new PdfName("FlateDecode"),
        }, StreamFilters.Deflate(table)));
        // startxref points at the cross-reference stream object rather than a classic table.
        PdfSerializer.Ascii(output, $"\nendobj\nstartxref\n{start}\n%%EOF\n");
        return output.ToArray();
    }

    public static string Title(PdfFile file) => ((PdfString)((PdfDictionary)file.Resolve(file.Trailer["Info"])!)["Title"]!).Text;

    public static string Content(PdfFile file)
    {
        var page = (PdfDictionary)file.Get(file.Pages()[0])!;
        // Decoded undoes the FlateDecode filter, giving the plain operators.
        return Encoding.ASCII.GetString(file.Decoded((PdfStream)file.Resolve(page["Contents"])!));
    }
}
