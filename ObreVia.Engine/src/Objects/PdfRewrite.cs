using System.Security.Cryptography;
using System.Text;

namespace ObreVia.Engine.Objects;

/// <summary>
/// Writes a new document from the objects reachable from a trailer's Root.
///
/// <para>A source object is copied only when something reachable refers to
/// it, so unused objects are dropped rather than carried along.</para>
/// </summary>
public sealed class PdfRewrite
{
    /// <summary>
    /// Resolves an object number in the source file.
    /// </summary>
    private readonly Func<int, PdfObject?> _source;
    /// <summary>
    /// Maps source numbers to output numbers. _order[i] is the source of output object i + 1, and
    /// _pending holds numbered objects not yet copied.
    /// </summary>
    private readonly Dictionary<int, int> _numbers = new();
    private readonly List<int> _order = new();
    private readonly Queue<int> _pending = new();

    public PdfRewrite(Func<int, PdfObject?> source)
    {
        _source = source;
    }

    /// <summary>Object numbers that must not be copied.</summary>
    public Func<int, bool>? Excluded { get; init; }

    /// <summary>
    /// Transforms a source dictionary before its entries are copied.
    /// </summary>
    public Func<PdfDictionary, PdfDictionary>? Filter { get; init; }

    /// <summary>The source number of an output object, or null.</summary>
    public int? SourceOf(int number)
        => number >= 1 && number <= _order.Count ? _order[number - 1] : null;

    public int? NumberOf(int source) => _numbers.TryGetValue(source, out var n) ? n : null;

    private int Number(int sourceNumber)
    {
        if (_numbers.TryGetValue(sourceNumber, out var number))
        {
            return number;
        }
        // Output numbers are dense from 1 in order of first reference, so the xref has no gaps.
        // Root is always object 1.
        number = _order.Count + 1;
        _numbers[sourceNumber] = number;
        _order.Add(sourceNumber);
        _pending.Enqueue(sourceNumber);
        return number;
    }

    /// <summary>
    /// Copies a value, translating references and dropping references to
    /// unwanted or missing objects.
    /// </summary>
    private PdfObject Copy(PdfObject value, int depth = 0)
    {
        if (depth > 256)
        {
            return PdfNull.Instance; // pathological nesting
        }
        switch (value)
        {
            case PdfReference reference:
            {
                // Excluded is checked first, so excluded objects are never resolved.
                var excluded = Excluded?.Invoke(reference.Number) ?? false;
                if (!excluded)
                {
                    var target = _source(reference.Number);
                    // A reference to a missing or null object becomes null rather than dangling in
                    // the output.
                    excluded = target is null or PdfNull;
                }
                // Every output object has generation 0.
                return excluded ? PdfNull.Instance : new PdfReference(Number(reference.Number), 0);
            }
            case PdfArray array:
                return new PdfArray(array.Items.Select(item => Copy(item, depth + 1)));
            case PdfDictionary dictionary:
            {
                // Filter sees every dictionary copied: indirect, nested and stream dictionaries
                // alike.
                var filtered = Filter?.Invoke(dictionary) ?? dictionary;
                var copy = new PdfDictionary();
                foreach (var (key, item) in filtered.Entries)
                {
                    copy[key] = Copy(item, depth + 1);
                }
                return copy;
            }
            case PdfStream stream:
            {
                var dictionary = stream.Dictionary.Copy();
                // The serializer recomputes /Length. Dropping it here also keeps an indirect
                // length object from being pulled into the output.
                dictionary["Length"] = null;
                return new PdfStream((PdfDictionary)Copy(dictionary, depth + 1), stream.Data);
            }
            default:
                return value;
        }
    }

    /// <summary>Writes a complete file from the given trailer dictionary.</summary>
    public byte[] Write(PdfDictionary trailer, string version = "1.7", StandardSecurity? security = null,
        PdfDictionary? encrypt = null, bool encryptMetadata = true)
    {
        if (trailer["Root"] is not PdfReference root)
        {
            throw new PdfException(PdfError.Damaged, "No catalog.");
        }
        var outputTrailer = new PdfDictionary { ["Root"] = new PdfReference(Number(root.Number), 0) };
        if (trailer["Info"] is PdfReference info && _source(info.Number) is PdfDictionary)
        {
            outputTrailer["Info"] = new PdfReference(Number(info.Number), 0);
        }

        var copies = new Dictionary<int, PdfObject>();
        // Copying can enqueue further objects, and the loop runs until none remain. Cycles end
        // because Number returns an existing mapping without enqueuing.
        while (_pending.Count > 0)
        {
            var sourceNumber = _pending.Dequeue();
            var value = _source(sourceNumber) ?? PdfNull.Instance;
            copies[_numbers[sourceNumber]] = Copy(value);
        }

        var output = new MemoryStream();
        PdfSerializer.Ascii(output, "%PDF-" + version + "\n");
        // A comment with high bytes tells transfer tools the file is binary,
        // so it is not mangled in transit.
        output.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);

        var count = _order.Count;
        // Index 0 is the free entry and stays unused. Index count + 1 is reserved for the Encrypt
        // dictionary.
        var offsets = new long[count + 2];
        int? encryptNumber = null;
        for (var n = 1; n <= count; n++)
        {
            offsets[n] = output.Position;
            PdfSerializer.Ascii(output, $"{n} 0 obj\n");
            var value = copies[n];
            if (security is not null)
            {
                // Encryption uses the output number with generation 0, because the per-object key
                // is derived from the number written to the file.
                value = Encrypted(security, value, n, encryptMetadata);
            }
            PdfSerializer.Write(output, value);
            PdfSerializer.Ascii(output, "\nendobj\n");
        }
        // The Encrypt dictionary is appended unencrypted after every copied object and is never
        // passed through Copy.
        if (security is not null && encrypt is not null)
        {
            encryptNumber = count + 1;
            offsets[encryptNumber.Value] = output.Position;
            PdfSerializer.Ascii(output, $"{encryptNumber} 0 obj\n");
            PdfSerializer.Write(output, encrypt);
            PdfSerializer.Ascii(output, "\nendobj\n");
            outputTrailer["Encrypt"] = new PdfReference(encryptNumber.Value, 0);
        }

        var size = (encryptNumber ?? count) + 1;
        // An ID is carried over only as a two-element array.
        if (trailer["ID"] is PdfArray id && id.Count == 2)
        {
            outputTrailer["ID"] = id;
        }

        var xrefPosition = output.Position;
        // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, the type and CR LF. Object 0 is the free-list head with generation 65535.
        PdfSerializer.Ascii(output, $"xref\n0 {size}\n0000000000 65535 f\r\n");
        for (var n = 1; n < size; n++)
        {
            PdfSerializer.Ascii(output, $"{offsets[n]:D10} 00000 n\r\n");
        }
        outputTrailer["Size"] = new PdfNumber(size);
        PdfSerializer.Ascii(output, "trailer\n");
        PdfSerializer.Write(output, outputTrailer);
        PdfSerializer.Ascii(output, $"\nstartxref\n{xrefPosition}\n%%EOF\n");
        return output.ToArray();
    }

    /// <summary>A trailer /ID whose two halves differ, regardless of the source.</summary>
    public static PdfArray NewId(byte[]? first = null) => new(new PdfObject[]
    {
        new PdfString(first ?? RandomNumberGenerator.GetBytes(16), hex: true),
        new PdfString(RandomNumberGenerator.GetBytes(16), hex: true),
    });

    /// <summary>
    /// Encrypts every string and stream with the key of object <paramref name="number"/> and
    /// <paramref name="generation"/>. The /Contents of a signature or a document timestamp
    /// dictionary is left as it is.
    /// </summary>
    internal static PdfObject Encrypted(StandardSecurity security, PdfObject value, int number, bool encryptMetadata, int generation = 0)
    {
        switch (value)
        {
            case PdfString text:
                return new PdfString(security.EncryptString(text.Bytes, number, generation), text.IsHex);
            case PdfArray array:
                return new PdfArray(array.Items.Select(item => Encrypted(security, item, number, encryptMetadata, generation)));
            case PdfDictionary dictionary:
            {
                var type = (dictionary["Type"] as PdfName)?.Value;
                // A signature's /Contents stays as it is, while other entries of that dictionary
                // are still encrypted.
                var skipContents = type is "Sig" or "DocTimeStamp";
                var copy = new PdfDictionary();
                foreach (var (key, item) in dictionary.Entries)
                {
                    copy[key] = skipContents && key == "Contents" ? item : Encrypted(security, item, number, encryptMetadata, generation);
                }
                return copy;
            }
            case PdfStream stream:
            {
                var dictionary = (PdfDictionary)Encrypted(security, stream.Dictionary, number, encryptMetadata, generation);
                // Unencrypted metadata leaves only the stream data in the clear; strings in its
                // dictionary are still encrypted.
                var skip = !encryptMetadata && (stream.Dictionary["Type"] as PdfName)?.Value == "Metadata";
                return new PdfStream(dictionary, skip ? stream.Data : security.EncryptStream(stream.Data, number, generation));
            }
            default:
                return value;
        }
    }

    /// <summary>The version digits from a source header, for the output.</summary>
    public static string HeaderVersion(ReadOnlySpan<byte> data)
    {
        var offset = PdfFile.FindHeader(data);
        // Falls back to "1.7" when fewer than 8 bytes ("%PDF-1.7") remain or they do not start
        // with "%PDF-".
        if (offset + 8 > data.Length || !data[offset..].StartsWith("%PDF-"u8))
        {
            return "1.7";
        }
        var version = Encoding.ASCII.GetString(data.Slice(offset + 5, 3));
        // Only the digit-point-digit form is accepted: "2.0" passes, "1.x" gives "1.7".
        return version.Length == 3 && char.IsAsciiDigit(version[0]) && version[1] == '.' && char.IsAsciiDigit(version[2])
            ? version
            : "1.7";
    }
}
