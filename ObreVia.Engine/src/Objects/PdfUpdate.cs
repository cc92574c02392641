/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// Changes over a <see cref="PdfFile"/>, saved as an incremental update: the original bytes stay
/// as they are, the changed and added objects follow them, then a cross-reference section whose
/// /Prev leads back to the file's own.
/// </summary>
public sealed class PdfUpdate
{
    private readonly PdfFile _file;
    private readonly SortedDictionary<int, (PdfObject Value, int Generation)> _changed = new();
    private int _next;

    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="file">The file the update is made over.</param>
    public PdfUpdate(PdfFile file)
    {
        _file = file;
        // New numbers start above every number the file uses or its /Size admits.
        var size = (file.Trailer["Size"] as PdfNumber)?.Int ?? 0;
        _next = Math.Max(file.Entries.Count == 0 ? 0 : file.Entries.Keys.Max(), size - 1) + 1;
    }

    /// <summary>
    /// Adds a new object under the next free number. Adding <see cref="PdfNull.Instance"/> reserves
    /// a number to <see cref="Set"/> later.
    /// </summary>
    /// <param name="value">The new object.</param>
    public PdfReference Add(PdfObject value)
    {
        var reference = new PdfReference(_next++, 0);
        _changed[reference.Number] = (value, 0);
        return reference;
    }

    /// <summary>
    /// Replaces an object, or sets one reserved with <see cref="Add"/>.
    /// </summary>
    /// <param name="reference">The object's reference; its generation is written.</param>
    /// <param name="value">The new value.</param>
    public void Set(PdfReference reference, PdfObject value)
    {
        _changed[reference.Number] = (value, reference.Generation);
    }

    /// <summary>
    /// The object as changed in this update, else as it stands in the file.
    /// </summary>
    /// <param name="reference">The reference to follow.</param>
    public PdfObject? Get(PdfReference reference)
        => _changed.TryGetValue(reference.Number, out var changed) ? changed.Value : _file.Get(reference);

    /// <summary>
    /// Follows references through this update until a direct object is reached.
    /// </summary>
    /// <param name="value">A direct object or a reference.</param>
    public PdfObject? Resolve(PdfObject? value)
    {
        // A chain of references longer than this is taken for a loop.
        for (var depth = 0; value is PdfReference reference; depth++)
        {
            if (depth >= 32) return null;
            value = Get(reference);
        }
        return value;
    }

    /// <summary>
    /// The file with the update appended. Strings and streams of the written objects are encrypted
    /// with the file's security, as <see cref="PdfRewrite"/> does; <see cref="PdfRaw"/> bytes are
    /// written as they are. The cross-reference section is a stream when the file's newest one is.
    /// </summary>
    /// <param name="offsets">Where each written "n g obj" starts in the returned bytes.</param>
    public byte[] Save(out Dictionary<int, long> offsets)
    {
        var data = _file.Data.Span;
        using var output = new MemoryStream();
        output.Write(data);
        // The update must begin on a line of its own.
        if (data.Length > 0 && data[^1] is not (byte)'\n' and not (byte)'\r') output.WriteByte((byte)'\n');

        var written = new Dictionary<int, long>();
        offsets = written;
        var security = _file.Security;
        foreach (var (number, (value, generation)) in _changed)
        {
            written[number] = output.Position;
            PdfSerializer.Ascii(output, $"{number} {generation} obj\n");
            PdfSerializer.Write(output, security is null || number == security.DictionaryReference?.Number
                ? value
                : PdfRewrite.Encrypted(security, value, number, _file.EncryptMetadata, generation));
            PdfSerializer.Ascii(output, "\nendobj\n");
        }

        var trailer = new PdfDictionary();
        var size = Math.Max(_next, (_file.Trailer["Size"] as PdfNumber)?.Int ?? 0);
        trailer["Size"] = new PdfNumber(size);
        // A rebuilt file has no cross-reference to lead back to.
        if (_file.StartXref >= 0) trailer["Prev"] = new PdfNumber(_file.StartXref);
        foreach (var key in new[] { "Root", "Info", "ID", "Encrypt" })
        {
            trailer[key] = _file.Trailer[key];
        }

        // Offsets in the file count from its header.
        long Relative(long position) => position - _file.HeaderOffset;
        var rows = _changed.Select(pair => (Number: pair.Key, Offset: Relative(written[pair.Key]), pair.Value.Generation)).ToList();
        var start = output.Position;
        if (_file.XrefIsStream)
        {
            // The stream takes the next number and lists itself.
            var number = size;
            trailer["Size"] = new PdfNumber(size + 1);
            rows.Add((number, Relative(start), 0));
            var offsetWidth = Width(rows.Max(row => row.Offset));
            var generationWidth = Width(rows.Max(row => row.Generation));
            var table = new MemoryStream();
            foreach (var row in rows)
            {
                table.WriteByte(1);
                for (var shift = (offsetWidth - 1) * 8; shift >= 0; shift -= 8) table.WriteByte((byte)(row.Offset >> shift));
                for (var shift = (generationWidth - 1) * 8; shift >= 0; shift -= 8) table.WriteByte((byte)(row.Generation >> shift));
            }
            var index = new PdfArray();
            foreach (var (first, count) in Runs(rows.Select(row => row.Number).ToList()))
            {
                index.Items.Add(new PdfNumber(first));
                index.Items.Add(new PdfNumber(count));
            }
            var dictionary = new PdfDictionary { ["Type"] = new PdfName("XRef") };
            foreach (var (key, value) in trailer.Entries) dictionary[key] = value;
            dictionary["Index"] = index;
            dictionary["W"] = new PdfArray([new PdfNumber(1), new PdfNumber(offsetWidth), new PdfNumber(generationWidth)]);
            PdfSerializer.Ascii(output, $"{number} 0 obj\n");
            PdfSerializer.Write(output, new PdfStream(dictionary, table.ToArray()));
            PdfSerializer.Ascii(output, "\nendobj\n");
        }
        else
        {
            PdfSerializer.Ascii(output, "xref\n");
            var at = 0;
            foreach (var (first, count) in Runs(rows.Select(row => row.Number).ToList()))
            {
                PdfSerializer.Ascii(output, $"{first} {count}\n");
                // Each line is exactly 20 bytes, ending in CR LF.
                for (var i = 0; i < count; i++, at++) PdfSerializer.Ascii(output, $"{rows[at].Offset:D10} {rows[at].Generation:D5} n\r\n");
            }
            PdfSerializer.Ascii(output, "trailer\n");
            PdfSerializer.Write(output, trailer);
            PdfSerializer.Ascii(output, "\n");
        }
        PdfSerializer.Ascii(output, $"startxref\n{Relative(start)}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>
    /// Sorted numbers grouped into runs of consecutive ones, as cross-reference subsections.
    /// </summary>
    private static List<(int First, int Count)> Runs(List<int> numbers)
    {
        var runs = new List<(int First, int Count)>();
        foreach (var number in numbers)
        {
            if (runs.Count > 0 && runs[^1].First + runs[^1].Count == number) runs[^1] = (runs[^1].First, runs[^1].Count + 1);
            else runs.Add((number, 1));
        }
        return runs;
    }

    /// <summary>
    /// The bytes needed to hold a value, at least one.
    /// </summary>
    private static int Width(long value)
    {
        var width = 1;
        while (width < 8 && value >> (width * 8) != 0) width++;
        return width;
    }
}
