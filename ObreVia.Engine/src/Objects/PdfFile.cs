using System.IO;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// A PDF file read into objects: its cross-reference entries (tables and streams, along the /Prev
/// chain, hybrid files included), its newest trailer, and each object read on demand from the file
/// or from an object stream, decrypted with the standard security handler. A cross-reference that
/// cannot be read is rebuilt by scanning the file for "n g obj".
/// </summary>
public sealed class PdfFile
{
    /// <summary>
    /// How an object is stored.
    /// </summary>
    public enum EntryKind
    {
        /// <summary>The number is not in use.</summary>
        Free,
        /// <summary>The object stands on its own in the file.</summary>
        InFile,
        /// <summary>The object is one of the objects of an object stream.</summary>
        Compressed,
    }

    /// <summary>
    /// One cross-reference entry. For <see cref="EntryKind.InFile"/>, Offset counts from the
    /// "%PDF-" header; for <see cref="EntryKind.Compressed"/>, Offset is the number of the object
    /// stream, Index the object's place in it and Generation 0.
    /// </summary>
    public readonly record struct Entry(EntryKind Kind, long Offset, int Generation, int Index = 0);

    private readonly Dictionary<int, Entry> _entries = new();
    private readonly Dictionary<int, PdfObject?> _objects = new();
    private readonly Dictionary<int, (byte[] Data, int First, int[] Numbers, int[] Offsets)?> _objectStreams = new();
    private Dictionary<int, Entry>? _scanned;
    private int? _encryptNumber;

    private PdfFile(ReadOnlyMemory<byte> data)
    {
        Data = data;
        HeaderOffset = FindHeader(data.Span);
    }

    /// <summary>
    /// Gets the bytes of the file.
    /// </summary>
    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Gets where "%PDF-" stands; every offset in the file counts from here.
    /// </summary>
    public int HeaderOffset { get; }

    /// <summary>
    /// Gets the newest trailer (for a cross-reference stream, its dictionary).
    /// </summary>
    public PdfDictionary Trailer { get; private set; } = new();

    /// <summary>
    /// Gets the cross-reference entries, the newest for each number.
    /// </summary>
    public IReadOnlyDictionary<int, Entry> Entries => _entries;

    /// <summary>
    /// Gets the security handler of an encrypted file, or null.
    /// </summary>
    public StandardSecurity? Security { get; private set; }

    /// <summary>
    /// Gets the document catalog, or null when the trailer's /Root does not lead to a dictionary.
    /// </summary>
    public PdfDictionary? Catalog => Resolve(Trailer["Root"]) as PdfDictionary;

    /// <summary>
    /// Where the newest cross-reference section starts, counted from the header; -1 when the
    /// cross-reference was rebuilt by scanning.
    /// </summary>
    internal long StartXref { get; private set; } = -1;

    /// <summary>
    /// Whether the newest cross-reference section is a stream.
    /// </summary>
    internal bool XrefIsStream { get; private set; }

    /// <summary>
    /// Whether a metadata stream is encrypted (the /EncryptMetadata of the encryption dictionary).
    /// </summary>
    internal bool EncryptMetadata { get; private set; } = true;

    /// <summary>
    /// Reads a file.
    /// </summary>
    /// <param name="data">The file, or a prefix of it ending with an earlier revision.</param>
    /// <param name="password">The user or owner password of an encrypted file.</param>
    /// <param name="allowStreams">Passed as true by callers that go on to change the file; the file is read
    /// the same way either way.</param>
    /// <exception cref="PdfException">PasswordRequired when the password opens neither as user nor as owner,
    /// UnsupportedSecurity for another security handler, Damaged when no object can be found.</exception>
    public static PdfFile Open(ReadOnlyMemory<byte> data, string? password, bool allowStreams = false)
    {
        var file = new PdfFile(data);
        bool read;
        try
        {
            read = file.ReadCrossReferences();
        }
        catch (Exception error) when (IsDamage(error))
        {
            read = false;
        }
        // A missing /Root also sends the reader to the scan, which may find a better trailer.
        var rebuilt = !read || file.Trailer["Root"] is null;
        if (rebuilt)
        {
            file.Rebuild();
        }
        file.OpenSecurity(password);
        if (rebuilt)
        {
            file.AddObjectStreamMembers();
        }
        return file;
    }

    /// <summary>
    /// The offset of "%PDF-", or 0 when there is none.
    /// </summary>
    /// <param name="data">The file's bytes.</param>
    public static int FindHeader(ReadOnlySpan<byte> data) => Math.Max(data.IndexOf("%PDF-"u8), 0);

    /// <summary>
    /// The page objects in page order.
    /// </summary>
    public List<PdfReference> Pages()
    {
        var pages = new List<PdfReference>();
        var seen = new HashSet<PdfReference>();
        var pending = new Stack<PdfObject>();
        if (Catalog?["Pages"] is { } root) pending.Push(root);
        while (pending.Count > 0)
        {
            // Only references can be listed, and a node met twice is walked once, so a cycle ends.
            if (pending.Pop() is not PdfReference reference || !seen.Add(reference) || Get(reference) is not PdfDictionary node)
            {
                continue;
            }
            var type = (Resolve(node["Type"]) as PdfName)?.Value;
            if (type != "Page" && Resolve(node["Kids"]) is PdfArray kids)
            {
                // Pushed in reverse so that the first kid is walked first.
                for (var i = kids.Count - 1; i >= 0; i--) pending.Push(kids[i]);
            }
            else
            {
                pages.Add(reference);
            }
        }
        return pages;
    }

    /// <summary>
    /// The object a reference points to; the generation is not checked.
    /// </summary>
    /// <param name="reference">The reference to follow.</param>
    public PdfObject? Get(PdfReference reference) => Get(reference.Number);

    /// <summary>
    /// The object with a number, decrypted; null when it is free, missing or unreadable. Each object
    /// is read once, so repeated calls return the same instance.
    /// </summary>
    /// <param name="number">The object number.</param>
    public PdfObject? Get(int number)
    {
        if (_objects.TryGetValue(number, out var known))
        {
            return known;
        }
        // Marked first, so an object whose reading needs itself (a /Length pointing back) reads
        // as null instead of recursing.
        _objects[number] = null;
        PdfObject? value = null;
        try
        {
            value = Load(number);
        }
        catch (Exception error) when (IsDamage(error))
        {
            value = null;
        }
        _objects[number] = value;
        return value;
    }

    /// <summary>
    /// Follows references until a direct object is reached; null when one leads nowhere.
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
    /// A page's own entry, or the nearest one up its /Parent chain.
    /// </summary>
    /// <param name="page">The page dictionary.</param>
    /// <param name="key">The inheritable key, such as Resources or Rotate.</param>
    public PdfObject? Inherited(PdfDictionary page, string key)
    {
        PdfDictionary? node = page;
        // The bound ends a /Parent loop.
        for (var depth = 0; node is not null && depth < 64; depth++)
        {
            if (node[key] is { } value) return value;
            node = Resolve(node["Parent"]) as PdfDictionary;
        }
        return null;
    }

    /// <summary>
    /// A stream's data with its filters undone, up to the first image filter.
    /// </summary>
    /// <param name="stream">The stream, as read from this file.</param>
    public byte[] Decoded(PdfStream stream) => StreamFilters.Decode(stream, Resolve);

    private static bool IsDamage(Exception error) => error is FormatException or InvalidDataException or ArgumentException
        or InvalidCastException or IndexOutOfRangeException or OverflowException;

    // ------------------------------------------------------------------ cross-reference

    /// <summary>
    /// Reads the sections from startxref along /Prev; newer entries win. False when there is no
    /// startxref.
    /// </summary>
    private bool ReadCrossReferences()
    {
        var span = Data.Span;
        var at = PdfParser.LastIndexOf(span, "startxref"u8, span.Length);
        if (at < 0 || new PdfParser(Data, at + 9).Read() is not PdfNumber { IsInteger: true } start)
        {
            return false;
        }
        StartXref = start.Long;
        var visited = new HashSet<long>();
        long? next = start.Long;
        var newest = true;
        // A /Prev that points back to a section already read ends the chain.
        while (next is { } offset && visited.Add(offset))
        {
            var trailer = ReadSection(offset, out var isStream);
            if (newest)
            {
                Trailer = trailer;
                XrefIsStream = isStream;
                newest = false;
            }
            next = trailer["Prev"] is PdfNumber previous ? previous.Long : null;
        }
        return true;
    }

    private PdfDictionary ReadSection(long offset, out bool isStream)
    {
        var position = offset + HeaderOffset;
        if (offset < 0 || position >= Data.Length) throw new FormatException("The cross-reference is outside the file.");
        var parser = new PdfParser(Data, (int)position);
        var section = new Dictionary<int, Entry>();
        PdfDictionary trailer;
        isStream = parser.PeekKeyword() != "xref";
        if (isStream)
        {
            trailer = ReadStreamSection((int)position, section);
        }
        else
        {
            trailer = ReadTable(parser, section);
            // A hybrid file lists the objects of its object streams in a cross-reference stream
            // as well; those entries replace the table's for the same numbers.
            if (trailer["XRefStm"] is PdfNumber { IsInteger: true } hidden && hidden.Long >= 0 && hidden.Long + HeaderOffset < Data.Length)
            {
                ReadStreamSection((int)(hidden.Long + HeaderOffset), section);
            }
        }
        foreach (var (number, entry) in section) _entries.TryAdd(number, entry);
        return trailer;
    }

    /// <summary>
    /// A classic table: "xref", subsections of "first count" followed by "offset generation n|f"
    /// lines, then "trailer" and its dictionary.
    /// </summary>
    private PdfDictionary ReadTable(PdfParser parser, Dictionary<int, Entry> section)
    {
        var span = Data.Span;
        parser.SkipWhitespace();
        var at = parser.Position + 4;
        while (true)
        {
            at = SkipSpace(span, at);
            if (span[at..].StartsWith("trailer"u8))
            {
                at += 7;
                break;
            }
            var first = Integer(span, ref at);
            var count = Integer(span, ref at);
            for (var i = 0L; i < count; i++)
            {
                var offset = Integer(span, ref at);
                var generation = (int)Integer(span, ref at);
                at = SkipSpace(span, at);
                var kind = span[at++] switch
                {
                    (byte)'n' => EntryKind.InFile,
                    (byte)'f' => EntryKind.Free,
                    _ => throw new FormatException("A cross-reference line is not understood."),
                };
                section.TryAdd(checked((int)(first + i)), new Entry(kind, kind == EntryKind.InFile ? offset : 0, generation));
            }
        }
        return new PdfParser(Data, at).Read() as PdfDictionary ?? throw new FormatException("The trailer is not a dictionary.");
    }

    private static int SkipSpace(ReadOnlySpan<byte> span, int at)
    {
        while (at < span.Length && PdfParser.IsWhitespace(span[at])) at++;
        return at;
    }

    private static long Integer(ReadOnlySpan<byte> span, ref int at)
    {
        at = SkipSpace(span, at);
        var start = at;
        long value = 0;
        while (at < span.Length && span[at] is >= (byte)'0' and <= (byte)'9') value = checked(value * 10 + span[at++] - '0');
        if (at == start) throw new FormatException("A number was expected in the cross-reference.");
        return value;
    }

    /// <summary>
    /// A cross-reference stream: rows of /W field widths for the numbers its /Index lists. Its
    /// dictionary is the trailer.
    /// </summary>
    private PdfDictionary ReadStreamSection(int position, Dictionary<int, Entry> section)
    {
        var parser = new PdfParser(Data, position);
        if (!parser.ReadObjectHeader(out _, out _) || parser.Read() is not PdfStream stream)
        {
            throw new FormatException("No cross-reference stream where startxref points.");
        }
        var dictionary = stream.Dictionary;
        // The stream itself is never encrypted and its parameters are direct.
        var data = StreamFilters.Decode(stream, value => value);
        var widths = (dictionary["W"] as PdfArray)?.Items.Select(item => (item as PdfNumber)?.Int ?? 0).ToArray();
        if (widths is not { Length: >= 3 }) throw new FormatException("The cross-reference stream has no /W.");
        var index = dictionary["Index"] as PdfArray ?? new PdfArray([new PdfNumber(0), dictionary["Size"] ?? new PdfNumber(0)]);
        var row = widths[0] + widths[1] + widths[2];
        var at = 0;
        for (var pair = 0; pair + 1 < index.Count; pair += 2)
        {
            var first = (index[pair] as PdfNumber)?.Int ?? 0;
            var count = (index[pair + 1] as PdfNumber)?.Int ?? 0;
            for (var i = 0; i < count && at + row <= data.Length; i++, at += row)
            {
                // A missing type field means type 1.
                var type = widths[0] == 0 ? 1 : Field(data, at, widths[0]);
                var second = Field(data, at + widths[0], widths[1]);
                var third = Field(data, at + widths[0] + widths[1], widths[2]);
                Entry? entry = type switch
                {
                    0 => new Entry(EntryKind.Free, 0, (int)third),
                    1 => new Entry(EntryKind.InFile, second, (int)third),
                    2 => new Entry(EntryKind.Compressed, second, 0, (int)third),
                    // Other types are to be read as references to the null object.
                    _ => null,
                };
                if (entry is { } known) section[first + i] = known;
            }
        }
        return dictionary;
    }

    private static long Field(byte[] data, int at, int width)
    {
        long value = 0;
        for (var i = 0; i < width; i++) value = (value << 8) | data[at + i];
        return value;
    }

    /// <summary>
    /// Rebuilds the entries by scanning for "n g obj" (the last one for a number wins) and finds
    /// a trailer: the last "trailer" dictionary naming /Root, else a cross-reference stream's.
    /// </summary>
    private void Rebuild()
    {
        _entries.Clear();
        StartXref = -1;
        XrefIsStream = false;
        foreach (var (number, entry) in Scanned()) _entries[number] = entry;

        var span = Data.Span;
        PdfDictionary? trailer = null;
        for (var at = PdfParser.LastIndexOf(span, "trailer"u8, span.Length); at >= 0 && trailer is null; at = PdfParser.LastIndexOf(span, "trailer"u8, at))
        {
            try
            {
                if (new PdfParser(Data, at + 7).Read() is PdfDictionary found && found["Root"] is not null) trailer = found;
            }
            catch (FormatException)
            {
            }
        }
        foreach (var (number, entry) in _entries.OrderByDescending(pair => pair.Value.Offset))
        {
            if (trailer is not null) break;
            if (Raw(entry.Offset, number) is PdfStream { Dictionary: var dictionary } && (dictionary["Type"] as PdfName)?.Value == "XRef" && dictionary["Root"] is not null)
            {
                trailer = dictionary;
            }
        }
        if (trailer is null && _entries.Count == 0)
        {
            throw new PdfException(PdfError.Damaged, "No objects were found.");
        }
        Trailer = trailer ?? new PdfDictionary();
    }

    /// <summary>
    /// After a rebuild: lists the members of every object stream found, and when no trailer named
    /// a catalog, takes the first /Type /Catalog object found.
    /// </summary>
    private void AddObjectStreamMembers()
    {
        foreach (var (number, entry) in _entries.Where(pair => pair.Value.Kind == EntryKind.InFile).ToList())
        {
            if (Get(number) is PdfStream { Dictionary: var dictionary } && (dictionary["Type"] as PdfName)?.Value == "ObjStm" && ObjectStream(number) is { } members)
            {
                for (var i = 0; i < members.Numbers.Length; i++)
                {
                    // An object found standing on its own is kept: it is the newer copy.
                    _entries.TryAdd(members.Numbers[i], new Entry(EntryKind.Compressed, number, 0, i));
                }
            }
        }
        if (Trailer["Root"] is null)
        {
            foreach (var (number, entry) in _entries.OrderBy(pair => pair.Key))
            {
                if (Get(number) is PdfDictionary dictionary && (dictionary["Type"] as PdfName)?.Value == "Catalog")
                {
                    Trailer["Root"] = new PdfReference(number, entry.Generation);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Every "n g obj" in the file, by number; offsets count from the header.
    /// </summary>
    private Dictionary<int, Entry> Scanned()
    {
        if (_scanned is not null) return _scanned;
        var found = new Dictionary<int, Entry>();
        var span = Data.Span;
        for (var at = PdfParser.IndexOf(span, "obj"u8, 0); at >= 0; at = PdfParser.IndexOf(span, "obj"u8, at + 3))
        {
            // The keyword must end there, and "endobj" is left out by the digit test below.
            if (at + 3 < span.Length && !PdfParser.IsWhitespace(span[at + 3]) && !PdfParser.IsDelimiter(span[at + 3])) continue;
            var end = at;
            while (end > 0 && PdfParser.IsWhitespace(span[end - 1])) end--;
            var generationStart = end;
            while (generationStart > 0 && span[generationStart - 1] is >= (byte)'0' and <= (byte)'9') generationStart--;
            var numberEnd = generationStart;
            while (numberEnd > 0 && PdfParser.IsWhitespace(span[numberEnd - 1])) numberEnd--;
            var numberStart = numberEnd;
            while (numberStart > 0 && span[numberStart - 1] is >= (byte)'0' and <= (byte)'9') numberStart--;
            if (generationStart == end || numberEnd == generationStart || numberStart == numberEnd
                || (numberStart > 0 && !PdfParser.IsWhitespace(span[numberStart - 1]) && !PdfParser.IsDelimiter(span[numberStart - 1])))
            {
                continue;
            }
            if (int.TryParse(span[numberStart..numberEnd], out var number) && int.TryParse(span[generationStart..end], out var generation))
            {
                found[number] = new Entry(EntryKind.InFile, numberStart - HeaderOffset, generation);
            }
        }
        return _scanned = found;
    }

    // ------------------------------------------------------------------ objects

    private void OpenSecurity(string? password)
    {
        if (Trailer["Encrypt"] is not { } value)
        {
            return;
        }
        _encryptNumber = (value as PdfReference)?.Number;
        var encrypt = Resolve(value) as PdfDictionary ?? throw new PdfException(PdfError.Damaged, "The encryption dictionary is missing.");
        // The first half of /ID enters the key; the trailer's strings are never encrypted.
        var id = Resolve(Trailer["ID"]) is PdfArray { Count: > 0 } ids && Resolve(ids[0]) is PdfString first ? first.Bytes : [];
        Security = StandardSecurity.Open(encrypt, id, password ?? "", item => Resolve(item)!)
            ?? throw new PdfException(PdfError.PasswordRequired);
        Security.DictionaryReference = value as PdfReference;
        EncryptMetadata = Resolve(encrypt["EncryptMetadata"]) is not PdfBoolean { Value: false };
        // Objects read so far were read without decryption.
        _objects.Clear();
        _objectStreams.Clear();
    }

    private PdfObject? Load(int number)
    {
        if (!_entries.TryGetValue(number, out var entry))
        {
            return null;
        }
        switch (entry.Kind)
        {
            case EntryKind.InFile:
                var value = Raw(entry.Offset, number);
                // An entry that points elsewhere is looked up among the objects a scan finds.
                if (value is null && Scanned().TryGetValue(number, out var scanned) && scanned.Offset != entry.Offset)
                {
                    value = Raw(scanned.Offset, number);
                }
                return value is null ? null : Decrypted(value, number, entry.Generation);
            case EntryKind.Compressed:
                if (ObjectStream((int)entry.Offset) is not { } members) return null;
                var index = entry.Index < members.Numbers.Length && members.Numbers[entry.Index] == number
                    ? entry.Index
                    : Array.IndexOf(members.Numbers, number);
                // Objects in an object stream were decrypted with the stream.
                return index < 0 ? null : new PdfParser(members.Data, members.First + members.Offsets[index]).Read();
            default:
                return null;
        }
    }

    /// <summary>
    /// The object at a header-relative offset as it stands in the file, or null when "number g
    /// obj" is not there or the object does not parse.
    /// </summary>
    private PdfObject? Raw(long offset, int number)
    {
        var position = offset + HeaderOffset;
        if (offset < 0 || position >= Data.Length) return null;
        try
        {
            var parser = new PdfParser(Data, (int)position) { ResolveLength = reference => Get(reference) };
            return parser.ReadObjectHeader(out var found, out _) && found == number ? parser.Read() : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The decoded data of an object stream with the numbers and offsets of its objects.
    /// </summary>
    private (byte[] Data, int First, int[] Numbers, int[] Offsets)? ObjectStream(int number)
    {
        if (_objectStreams.TryGetValue(number, out var known)) return known;
        _objectStreams[number] = null;
        if (Get(number) is not PdfStream stream) return null;
        var data = Decoded(stream);
        var count = (Resolve(stream.Dictionary["N"]) as PdfNumber)?.Int ?? 0;
        var first = (Resolve(stream.Dictionary["First"]) as PdfNumber)?.Int ?? 0;
        var numbers = new List<int>();
        var offsets = new List<int>();
        var parser = new PdfParser(data);
        for (var i = 0; i < count && parser.Position < first; i++)
        {
            // The header is pairs of plain integers, which never read as references.
            if (parser.Read() is not PdfNumber objectNumber || parser.Read() is not PdfNumber objectOffset) break;
            numbers.Add(objectNumber.Int);
            offsets.Add(objectOffset.Int);
        }
        var result = (data, first, numbers.ToArray(), offsets.ToArray());
        _objectStreams[number] = result;
        return result;
    }

    /// <summary>
    /// The object with its strings and stream data decrypted under its number and generation. The
    /// encryption dictionary, cross-reference streams, a signature's /Contents and, when metadata
    /// is not encrypted, metadata stream data stay as they are.
    /// </summary>
    private PdfObject Decrypted(PdfObject value, int number, int generation)
    {
        if (Security is not { } security || number == _encryptNumber) return value;
        if (value is PdfStream { Dictionary: var header } && (header["Type"] as PdfName)?.Value == "XRef") return value;
        return Decrypt(value);

        PdfObject Decrypt(PdfObject item)
        {
            switch (item)
            {
                case PdfString text:
                    return new PdfString(security.DecryptString(text.Bytes, number, generation), text.IsHex);
                case PdfArray array:
                    return new PdfArray(array.Items.Select(Decrypt));
                case PdfDictionary dictionary:
                {
                    var signature = (dictionary["Type"] as PdfName)?.Value is "Sig" or "DocTimeStamp";
                    var copy = new PdfDictionary();
                    foreach (var (key, entry) in dictionary.Entries) copy[key] = signature && key == "Contents" ? entry : Decrypt(entry);
                    return copy;
                }
                case PdfStream stream:
                {
                    var plain = !EncryptMetadata && (stream.Dictionary["Type"] as PdfName)?.Value == "Metadata";
                    return new PdfStream((PdfDictionary)Decrypt(stream.Dictionary), plain ? stream.Data : security.DecryptStream(stream.Data, number, generation));
                }
                default:
                    return item;
            }
        }
    }
}
