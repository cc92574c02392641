using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Text;

namespace ObreVia.Engine.Reduce;

/// <summary>
/// Makes a PDF smaller without changing what it looks like.
///
/// It works at the level of the file rather than the document: the trailer and the catalogue stay
/// where they are, as do the page objects, the resources, the annotations and the outlines. Only the
/// bytes shrink.
///
/// What it does: it writes the file again without the objects nothing refers to any more, and with a
/// single copy of streams that are identical; it throws the page thumbnails, the application's private
/// data and the usage-rights dictionaries away; it scales a picture down to the resolution it is
/// actually printed at and recompresses it; it turns an embedded photograph that was stored as raw
/// pixels into a JPEG; it leaves a JPEG 2000 that does not need scaling alone; it recompresses the
/// other streams; and it keeps only the glyphs that are used from an embedded font.
///
/// A picture that keeps its own size has to shrink by a tenth before it is replaced, so a second pass
/// does not carry an already recompressed picture further down than the first one took it.
/// </summary>
public sealed partial class FileReducer
{
    private readonly PdfFile _file;
    private readonly ReduceSettings _settings;
    private readonly IProgress<ReduceProgress>? _progress;
    private readonly CancellationToken _cancel;
    private int _done, _total;
    private int _imagesScaled, _imagesRecompressed, _fontsSubset, _streamsRecompressed;

    private FileReducer(PdfFile file, ReduceSettings settings, IProgress<ReduceProgress>? progress, CancellationToken cancel)
    {
        _file = file;
        _settings = settings;
        _progress = progress;
        _cancel = cancel;
    }

    public static ReduceResult Reduce(byte[] data, string? password, ReducePreset preset,
        IProgress<ReduceProgress>? progress = null, CancellationToken cancel = default)
        => Reduce(data, password, ReduceSettings.For(preset), progress, cancel);

    public static ReduceResult Reduce(byte[] data, string? password, ReduceSettings settings,
        IProgress<ReduceProgress>? progress = null, CancellationToken cancel = default)
    {
        // The page and signature counts come from the source before anything is rewritten, so the
        // written file can be checked against them.
        int before;
        int signatures;
        using (var document = new PdfDocument(data, password))
        {
            before = document.PageCount;
            signatures = document.SignatureCount;
        }

        var file = PdfFile.Open(data, password, true);
        var run = new FileReducer(file, settings, progress, cancel);
        var output = run.Run(out var written);

        // Read back what was written. A different kind of problem from the wrong password: this means
        // the program has rewritten the file wrongly, and it is reported as such rather than producing
        // a file that cannot be trusted.
        cancel.ThrowIfCancellationRequested();
        // The output keeps the source's encryption, so it is opened with the same password.
        using (var saved = new PdfDocument(output, password))
        {
            if (saved.PageCount != before)
                throw new PdfException(PdfError.SaveFailed, "The reduced file lost pages.");
        }

        // For example, a 5,242,880-byte file must save at least 52,428 bytes. A 50,000-byte file
        // falls back to the 1,024-byte floor.
        var worthwhile = output.Length <= data.Length - MinimumSaving(data.Length);
        // Counts every entry in the source's table that is not free. Max keeps the removed count
        // from going below zero.
        var before_objects = file.Entries.Count(entry => entry.Value.Kind != PdfFile.EntryKind.Free);
        return new ReduceResult
        {
            Data = worthwhile ? output : data,
            OriginalSize = data.Length,
            ReducedSize = output.Length,
            IsSmaller = worthwhile,
            WasSigned = signatures > 0,
            ObjectsRemoved = Math.Max(before_objects - written, 0),
            ImagesScaled = run._imagesScaled,
            ImagesRecompressed = run._imagesRecompressed,
            FontsSubset = run._fontsSubset,
            StreamsRecompressed = run._streamsRecompressed
        };
    }

    /// <summary>
    /// One percent of the file, and no less than a kilobyte. A result that is a byte or two smaller than
    /// the file it came from is not worth rewriting it, signing it again or getting a client to overwrite
    /// their original.
    /// </summary>
    public static long MinimumSaving(long size) => Math.Max(size / 100, 1024);

    private void Step()
    {
        _cancel.ThrowIfCancellationRequested();
        _done++;
        // Min keeps the reported count from passing the total.
        _progress?.Report(new ReduceProgress(Math.Min(_done, _total), _total));
    }

    // ---------------------------------------------------------------- physical objects

    /// <summary>The objects the reachable ones need, read again from the file.</summary>
    private readonly Dictionary<int, PdfObject> _objects = new();

    /// <summary>Streams an earlier step has already written again; the stream pass leaves them alone.</summary>
    private readonly HashSet<PdfStream> _rewritten = new();
    private readonly Dictionary<PdfStream, (double Width, double Height)> _drawn = new();
    private bool _countingPictures = true;

    private readonly Dictionary<PdfDictionary, HashSet<int>> _fontCodes = new();
    private readonly HashSet<PdfObject> _walked = new();
    private readonly Dictionary<PdfDictionary, HashSet<PdfObject>> _resourceOwners = new();
    private readonly Dictionary<PdfDictionary, HashSet<PdfDictionary>> _fontUsers = new();
    private readonly List<PdfDictionary> _fonts = new();
    private readonly Dictionary<PdfStream, IReadOnlyList<Operation>> _operations = new();
    private readonly HashSet<(PdfStream, bool, long, long, long, long)> _formsWalked = new();

    private PdfObject? Resolve(PdfObject? value) => _file.Resolve(value);
    private static string? NameOf(PdfObject? value) => (value as PdfName)?.Value;

    // ---------------------------------------------------------------- the run

    private byte[] Run(out int written)
    {
        // Pruning happens only on this first walk; it edits the dictionaries in place.
        var reachable = Reachable(prune: true);
        ScanStructure(reachable);
        WalkPages();

        var images = reachable.Where(n => _objects[n] is PdfStream s && NameOf(Resolve(s.Dictionary["Subtype"])) == "Image").ToList();
        var programs = FontPrograms();
        // One step for each image and font program, plus the two Step calls in Run.
        _total = images.Count + programs.Count + 2;
        _progress?.Report(new ReduceProgress(0, _total));

        ReduceImages(images);
        SubsetFonts(programs);
        RecompressStreams(reachable);
        Step();

        // Once more, because the images may have been the only thing pointing at something, and the
        // fonts are no longer what they were.
        reachable = Reachable(prune: false);
        var duplicates = Duplicates(reachable);
        var output = Write(reachable, duplicates, out written);
        Step();
        return output;
    }

    /// <summary>
    /// Everything the trailer's Root and Info lead to, in the order it is reached.
    ///
    /// <para>
    /// While this is walking it throws the page thumbnails away, the application's private data
    /// and the usage-rights dictionaries: they are not part of what anyone reads, and
    /// carrying a renderer's private state round after round is how a file ends up the size it
    /// started.
    /// </para>
    ///
    /// <para>
    /// The encryption dictionary is kept out of the pass: it is copied on its own once the new
    /// file is written.
    /// </para>
    /// </summary>
    private List<int> Reachable(bool prune)
    {
        _objects.Clear();
        var order = new List<int>();
        var queue = new Queue<int>();

        void Remember(PdfObject? value)
        {
            if (value is not PdfReference reference || _objects.ContainsKey(reference.Number)) return;
            var item = _file.Get(reference);
            if (item is null or PdfNull) return;   // a reference that does not resolve is simply dropped
            _objects[reference.Number] = item;
            queue.Enqueue(reference.Number);
        }

        void Walk(PdfObject value, int depth)
        {
            if (depth > 64) return;                 // a bad file cannot make this recurse for ever
            switch (value)
            {
                case PdfReference:
                    Remember(value);
                    break;
                case PdfArray array:
                    foreach (var item in array.Items) Walk(item, depth + 1);
                    break;
                case PdfDictionary dictionary:
                {
                    if (prune) Prune(dictionary);
                    foreach (var (_, item) in dictionary.Entries) Walk(item, depth + 1);
                    break;
                }
                case PdfStream stream:
                {
                    if (prune) Prune(stream.Dictionary);
                    foreach (var (key, item) in stream.Dictionary.Entries)
                        if (key != "Length") Walk(item, depth + 1);
                    break;
                }
            }
        }

        Walk(_file.Trailer["Root"], 0);
        Walk(_file.Trailer["Info"], 0);
        var dictionaryReference = _file.Security?.DictionaryReference;
        // The placeholder makes Remember treat the encryption dictionary as already seen, so it is
        // never read or enqueued while walking.
        if (dictionaryReference is not null) _objects[dictionaryReference.Number] = PdfNull.Instance;

        while (queue.Count > 0)
        {
            var number = queue.Dequeue();
            order.Add(number);
            // The depth limit counts within one object, because each queued object starts again at
            // zero.
            Walk(_objects[number], 0);
        }

        // The encryption dictionary is written through PdfRewriter, which encrypts every string and
        // stream it writes on the way out. Keeping the old one in the working set as well would mean
        // that every one of those strings is scrambled a second time on top of the first.
        if (dictionaryReference is not null) _objects.Remove(dictionaryReference.Number);
        return order;
    }

    /// <summary>
    /// Page thumbnails, the application's private data and the usage-rights entries of the
    /// permission dictionary.
    /// </summary>
    private void Prune(PdfDictionary dictionary)
    {
        // A Thumb entry is dropped only from a page, recognised by its Type or by having Contents.
        if (dictionary.ContainsKey("Thumb")
            && (NameOf(Resolve(dictionary["Type"])) == "Page" || dictionary.ContainsKey("Contents")))
            dictionary["Thumb"] = null;

        if (_settings.DropPrivateData && dictionary.ContainsKey("PieceInfo"))
            dictionary["PieceInfo"] = null;

        // UR and UR3 are removed while any other permission entry, such as DocMDP, stays. Perms
        // itself goes only once it is empty.
        if (NameOf(Resolve(dictionary["Type"])) == "Catalog" && Resolve(dictionary["Perms"]) is PdfDictionary perms)
        {
            perms["UR"] = null;
            perms["UR3"] = null;
            if (perms.Count == 0) dictionary["Perms"] = null;
        }
    }

    // ---------------------------------------------------------------- streams

    private static readonly HashSet<string> KnownFilters =
        ["FlateDecode", "Fl", "LZWDecode", "LZW", "ASCIIHexDecode", "AHx", "ASCII85Decode", "A85",
         "RunLengthDecode", "RL"];

    /// <summary>Whether the bytes are a zlib stream that inflates to its end without an error.</summary>
    private static bool InflatesCompletely(byte[] data)
    {
        try
        {
            using var stream = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            stream.CopyTo(Stream.Null);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private void RecompressStreams(List<int> reachable)
    {
        foreach (var number in reachable)
        {
            _cancel.ThrowIfCancellationRequested();
            if (_objects[number] is not PdfStream stream || _rewritten.Contains(stream)) continue;

            var dictionary = stream.Dictionary;
            var type = NameOf(Resolve(dictionary["Type"]));
            // Metadata, cross-reference streams and object streams are left as they are.
            if (type is "Metadata" or "XRef" or "ObjStm") continue;

            var filters = StreamFilters.Filters(dictionary, Resolve);

            // Anything the writer is being asked to hand onwards on its own has no decoded form to
            // compete, and means reading the whole of it in to measure something that will not be the
            // answer.
            if (filters.Count > 0
                && filters.All(f => StreamFilters.MediaFilters.Contains(f.Name)))
                continue;

            // A picture that carries a filter is left to the picture pass.
            if (filters.Count > 0 && NameOf(Resolve(dictionary["Subtype"])) == "Image") continue;

            var decoded = DecodeStrictly(stream, out var remaining);
            if (decoded is null) continue;

            // When filters remain, the decoded bytes are still coded by them, so they are kept as
            // they are and those filters are written back in order.
            var bytes = remaining.Count > 0 ? decoded : PdfRewriter.Deflate(decoded, CompressionLevel.SmallestSize);
            if (bytes.Length >= stream.Data.Length) continue;

            // DL and the old parameters describe the previous coding, so they are cleared before
            // the new Filter is set.
            foreach (var key in new[] { "Filter", "DecodeParms", "DL" }) dictionary[key] = null;
            if (remaining.Count == 0) dictionary["Filter"] = new PdfName("FlateDecode");
            else
            {
                dictionary["Filter"] = remaining.Count == 1
                    ? new PdfName(remaining[0].Name)
                    : new PdfArray(remaining.Select(f => (PdfObject)new PdfName(f.Name)));
                if (remaining.Any(f => f.Parameters is not null))
                    dictionary["DecodeParms"] = remaining.Count == 1
                        ? remaining[0].Parameters
                        : new PdfArray(remaining.Select(f => (PdfObject)(f.Parameters ?? PdfNull.Instance)));
            }
            stream.Data = bytes;
            _streamsRecompressed++;
        }
    }

    // ---------------------------------------------------------------- duplicates

    /// <summary>
    /// Two physical streams that say the same thing: the same dictionary, the same filters and the same
    /// bytes. Many authoring tools include the same picture once for every page it is painted on, and
    /// every one of those copies costs the whole picture again.
    ///
    /// <para>Equality is deliberately exact rather than clever. Refusing a duplicate that a looser test
    /// would have allowed costs a byte or two; accepting one that differs in a colour key or a matte
    /// changes what the page looks like.</para>
    /// </summary>
    private Dictionary<int, int> Duplicates(List<int> reachable)
    {
        var canonical = reachable.ToDictionary(n => n, n => n);

        // Two passes: making one stream's references point at the other's can make two more streams
        // identical that were not before, because everything said about each of them was the reference.
        for (var pass = 0; pass < 2; pass++)
        {
            var seen = new Dictionary<string, int>();
            foreach (var number in reachable)
            {
                if (_objects[number] is not PdfStream stream) continue;
                // References are rewritten to canonical numbers first, so two streams that point
                // at two identical copies compare as equal.
                var said = Copy(stream.Dictionary,
                    n => canonical.TryGetValue(n, out var to) ? new PdfReference(to, 0) : null);
                // The length is left out of the dictionary; the data and its length are compared on
                // their own.
                if (said is PdfDictionary d) d["Length"] = null;
                // The key is made of the dictionary's hash, the data's hash and the data's length.
                // All three must agree before one stream stands for another.
                var key = Convert.ToHexString(SHA256.HashData(PdfSerializer.Serialize(said))) +
                          Convert.ToHexString(SHA256.HashData(stream.Data)) + stream.Data.Length.ToString(CultureInfo.InvariantCulture);
                // The first stream met with a key stays canonical, and later ones point at it.
                if (seen.TryGetValue(key, out var first)) canonical[number] = first; else seen[key] = number;
            }
        }
        return canonical;
    }

    // ---------------------------------------------------------------- writing the new file

    private byte[] Write(List<int> reachable, Dictionary<int, int> canonical, out int written)
    {
        var writer = new PdfRewriter { Security = _file.Security, Version = Version() };
        var numbers = new Dictionary<int, PdfReference>();
        PdfReference? Remap(int number) => numbers.TryGetValue(number, out var reference) ? reference : null;

        // Numbers are reached before anything is copied, so two objects that refer to one another do not
        // depend on which of them is written first.
        foreach (var number in reachable)
            if (canonical[number] == number) numbers[number] = writer.Reserve();
        foreach (var number in reachable)
            if (canonical[number] != number) numbers[number] = numbers[canonical[number]];

        // A document that leaves its metadata unencrypted keeps it that way: the stream is copied as it
        // is stored and written in the clear.
        var encryption = _file.Security is not null ? Resolve(_file.Trailer["Encrypt"]) as PdfDictionary : null;
        var encryptsMetadata = encryption is not null && Resolve(encryption["EncryptMetadata"]) is PdfBoolean em && !em.Value;

        foreach (var number in reachable)
        {
            if (canonical[number] != number) continue;

            var item = _objects[number];
            if (encryptsMetadata && item is PdfStream streamItem && NameOf(Resolve(streamItem.Dictionary["Type"])) == "Metadata")
            {
                var raw = RawStream(number);
                if (raw is not null) { item = raw; writer.Plain.Add(numbers[number].Number); }
            }

            writer.Set(numbers[number], Copy(item, Remap));
        }

        // The new file needs a Root, so one that did not survive the copy makes the file damaged.
        if (Remap(_file.Trailer["Root"] is PdfReference root ? root.Number : -1) is { } rootReference)
            writer.Trailer["Root"] = rootReference;
        else throw new PdfException(PdfError.Damaged);

        if (Remap(_file.Trailer["Info"] is PdfReference info ? info.Number : -1) is { } infoReference)
            writer.Trailer["Info"] = infoReference;

        if (_file.Security is not null)
        {
            // The dictionary's own strings would be scrambled too, by the rewriter, and the reader on the
            // other end would then decrypt them a second time; so they are copied through untouched.
            if (Resolve(_file.Trailer["Encrypt"]) is PdfDictionary original)
            {
                // Any indirect reference inside the encryption dictionary is dropped.
                var copied = Copy(original, _ => null);      // not reached through any page
                var reservation = writer.Add(copied);
                writer.Plain.Add(reservation.Number);
                writer.Trailer["Encrypt"] = reservation;
            }
        }

        if (Resolve(_file.Trailer["ID"]) is PdfArray id)
            writer.Trailer["ID"] = Copy(id, _ => null);

        // The count of objects written, which feeds ObjectsRemoved.
        written = writer.Count;
        return writer.Save();
    }

    /// <summary>The source file's version when it is newer than 1.5, otherwise 1.5.</summary>
    private string Version()
    {
        var span = _file.Data.Span.Slice(_file.HeaderOffset);
        var result = "1.5";
        // The three characters after "%PDF-" are read. For example, "1.7" is kept and "1.4"
        // becomes 1.5. The floor is 1.5, the first version that allows object and cross-reference
        // streams.
        if (span.Length >= 8 && span.StartsWith("%PDF-"u8))
        {
            var text = System.Text.Encoding.ASCII.GetString(span.Slice(5, 3));
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && value is > 1.5 and < 10)
                result = text;
        }
        return result;
    }

    /// <summary>
    /// The stream exactly as it is stored in the source file, or null when the object is not a stream
    /// stored directly in the file.
    /// </summary>
    private PdfStream? RawStream(int number)
    {
        if (!_file.Entries.TryGetValue(number, out var entry) || entry.Kind != PdfFile.EntryKind.InFile) return null;
        try
        {
            var parser = new PdfParser(_file.Data, (int)(entry.Offset + _file.HeaderOffset))
            {
                ResolveLength = reference => _file.Get(reference)
            };
            // The object found at the offset must carry the expected number, or nothing is
            // returned.
            return parser.ReadObjectHeader(out var objectNumber, out _) && objectNumber == number
                ? parser.Read() as PdfStream : null;
        }
        catch (Exception failure) when (failure is FormatException or ArgumentOutOfRangeException) { return null; }
    }

    // ---------------------------------------------------------------- copying one structure into another

    /// <summary>
    /// Copies a value from the old document into the new one, keeping references that are reached from
    /// it and dropping anything that turns out not to be there. A dictionary value that resolves to
    /// nothing is left out rather than written as <c>null</c>.
    /// </summary>
    internal static PdfObject? Copy(PdfObject? value, Func<int, PdfReference?> map, int depth = 0)
    {
        // The null this returns is dropped by a dictionary, as any other unresolved value is.
        if (depth > 256) return PdfNull.Instance;     // a ring cannot make this run for ever
        switch (value)
        {
            case PdfReference reference:
                // An unreached reference becomes null. A dictionary drops it, while an array keeps
                // the null so the positions of the other items do not shift.
                return map(reference.Number) as PdfObject ?? PdfNull.Instance;
            case PdfArray array:
                return new PdfArray(array.Items.Select(item => Copy(item, map, depth + 1)));
            case PdfDictionary dictionary:
            {
                var copy = new PdfDictionary();
                foreach (var (key, item) in dictionary.Entries)
                {
                    var copied = Copy(item, map, depth + 1);
                    if (copied is not PdfNull) copy[key] = copied;
                }
                return copy;
            }
            case PdfStream stream:
                return new PdfStream((PdfDictionary)Copy(stream.Dictionary, map, depth + 1)!, stream.Data);
            default:
                return value;
        }
    }

    // ---------------------------------------------------------------- fonts

    private sealed record FontProgram(PdfStream Stream, List<PdfDictionary> Fonts);

    /// <summary>
    /// Every embedded font program, once. Two fonts can share a program, and cutting the program twice
    /// down to two different sets of glyphs would leave one of them broken, so the programs are
    /// collected first and each is cut once.
    /// </summary>
    private List<FontProgram> FontPrograms()
    {
        var byStream = new Dictionary<PdfStream, FontProgram>();
        foreach (var font in _fonts)
        {
            // A Type0 font's descriptor is taken from its descendant first.
            var descriptor = Resolve(Descendant(font)?["FontDescriptor"] ?? font["FontDescriptor"]) as PdfDictionary;
            // Only TrueType programs: a CIDFontType0 one is a CFF, which this library does not cut. A
            // Type0 font takes its program from the FontDescriptor of its descendant font.
            if (Resolve(descriptor?["FontFile2"]) is PdfStream stream)
            {
                if (!byStream.TryGetValue(stream, out var program)) byStream[stream] = program = new FontProgram(stream, []);
                program.Fonts.Add(font);
            }
        }
        return byStream.Values.ToList();
    }

    /// <summary>The CIDFont a Type0 font shows its text with.</summary>
    private PdfDictionary? Descendant(PdfDictionary font)
        => NameOf(Resolve(font["Subtype"])) == "Type0"
           && Resolve(font["DescendantFonts"]) is PdfArray { Count: > 0 } descendants
           && Resolve(descendants[0]) is PdfDictionary descendant ? descendant : null;

    private void SubsetFonts(List<FontProgram> programs)
    {
        foreach (var program in programs)
        {
            try { Subset(program); }
            catch (Exception failure) when (failure is ArgumentException or IndexOutOfRangeException or OverflowException)
            {
                // A font the cutter cannot make sense of is left alone.
            }
            Step();
        }
    }

    /// <summary>
    /// Cut one font program down to the glyphs that are drawn with it.
    ///
    /// <para>
    /// The glyphs are found in the content streams and in the appearance streams of the annotations:
    /// this is decided once the whole file has been walked, not while it is being copied, because a
    /// resource dictionary belongs to what draws it and some of those are drawn more than once.
    /// </para>
    /// </summary>
    private void Subset(FontProgram program)
    {
        var glyphs = new SortedSet<int> { 0 };          // .notdef always travels with the program
        var codes = new SortedSet<int> { 0 };
        foreach (var font in program.Fonts)
        {
            // If any font sharing this program cannot be cut, the whole program is left as it is,
            // since it still has to serve that font.
            if (!CanSubset(font) || Descendant(font) is not { } descendant) return;
            var map = Resolve(descendant["CIDToGIDMap"]) as PdfStream;
            var byteMap = map is null ? null : _file.Decoded(map);
            foreach (var code in _fontCodes.GetValueOrDefault(font) ?? [])
            {
                // The CIDSet is indexed by CID, which under an Identity encoding is the code
                // itself. The cutter is given the glyph id from the CIDToGIDMap instead.
                glyphs.Add(code);
                var glyph = byteMap is null ? code
                    : 2 * code + 1 < byteMap.Length ? byteMap[2 * code] << 8 | byteMap[2 * code + 1] : 0;
                // Only glyph ids that fit in 16 bits are handed to the cutter.
                if (glyph <= 0xFFFF) codes.Add(glyph);
            }
        }

        var decoded = DecodeStrictly(program.Stream, out var remaining);
        if (decoded is null || remaining.Count > 0) return;

        // Every code is at most 0xFFFF, so the cast loses nothing.
        var cut = FontSubsetter.Subset(decoded, codes.Select(n => (ushort)n).ToArray());
        if (cut is null || cut.Length >= decoded.Length) return;

        var compressed = PdfRewriter.Deflate(cut, CompressionLevel.SmallestSize);
        // The compressed cut must beat the bytes already stored, or the program is left alone.
        if (compressed.Length >= program.Stream.Data.Length) return;

        var dictionary = program.Stream.Dictionary;
        foreach (var key in new[] { "Filter", "DecodeParms", "DL", "Length" }) dictionary[key] = null;
        // Length1 is the size of the program before compression, so it must follow the cut bytes.
        dictionary["Length1"] = new PdfNumber(cut.Length);
        dictionary["Filter"] = new PdfName("FlateDecode");
        program.Stream.Data = compressed;
        // Marked so the stream pass does not recompress the stream again.
        _rewritten.Add(program.Stream);

        // Six letters derived from what was kept: two documents that carry the same glyphs name the
        // same subset, and a different set always gets a name of its own.
        var tag = Tag(codes);
        foreach (var font in program.Fonts)
        {
            // Never null here: the loop above returned unless every font had a descendant.
            var descendant = Descendant(font)!;
            Tagged(font, "BaseFont", tag);
            Tagged(descendant, "BaseFont", tag);
            if (Resolve(descendant["FontDescriptor"]) is PdfDictionary descriptor)
            {
                Tagged(descriptor, "FontName", tag);
                if (Resolve(descriptor["CIDSet"]) is PdfStream cidSet)
                {
                    // One bit per CID, most significant bit first. For example, CID 9 sets 0x40 in
                    // byte 1, and a largest CID of 17 needs 3 bytes.
                    var bits = new byte[glyphs.Max / 8 + 1];
                    foreach (var glyph in glyphs) bits[glyph / 8] |= (byte)(0x80 >> glyph % 8);
                    foreach (var key in new[] { "Filter", "DecodeParms", "DL", "Length" }) cidSet.Dictionary[key] = null;
                    cidSet.Dictionary["Filter"] = new PdfName("FlateDecode");
                    cidSet.Data = PdfRewriter.Deflate(bits, CompressionLevel.SmallestSize);
                    _rewritten.Add(cidSet);
                }
            }
        }
        _fontsSubset++;
    }

    /// <summary>
    /// Only a TrueType program behind an Identity mapping is cut. 
    /// <para>
    /// Everything else is left alone, because taking a glyph out of a program that some part of the
    /// document addresses with another encoding is where a subset stops being inconspicuous.
    /// </para>
    /// </summary>
    private bool CanSubset(PdfDictionary font)
    {
        if (NameOf(Resolve(font["Subtype"])) != "Type0"
            || NameOf(Resolve(font["Encoding"])) is not ("Identity-H" or "Identity-V")) return false;
        if (Descendant(font) is not { } descendant || NameOf(Resolve(descendant["Subtype"])) != "CIDFontType2") return false;
        var map = Resolve(descendant["CIDToGIDMap"]);
        if (map is not null && NameOf(map) != "Identity" && map is not PdfStream) return false;
        // A font that appears in no scanned resource dictionary has no users, and is not cut.
        return _fontUsers.TryGetValue(font, out var users) && users.Count > 0 && users.All(FullyWalked);
    }

    /// <summary>Replaces the name of every instance of a font with the same name carrying a tag of its own.</summary>
    private void Tagged(PdfDictionary dictionary, string key, string tag)
    {
        if (Resolve(dictionary[key]) is not PdfName name) return;
        var current = name.Value;
        // A tag counts only as six capital letters, then '+', then at least one character. For
        // example, "ABCDEF+Arial" becomes the new tag plus "+Arial", and "Arial" becomes the new
        // tag plus "+Arial".
        var hasTag = current.Length > 7 && current[6] == '+' && current[..6].All(c => c is >= 'A' and <= 'Z');
        dictionary[key] = new PdfName(tag + "+" + (hasTag ? current[7..] : current));
    }

    private static string Tag(IEnumerable<int> glyphs)
        => new(SHA256.HashData(glyphs.SelectMany(BitConverter.GetBytes).ToArray())
            .Take(6).Select(b => (char)('A' + b % 26)).ToArray());

    // ---------------------------------------------------------------- images

    private void ReduceImages(List<int> numbers)
    {
        foreach (var number in numbers)
        {
            ReduceImage((PdfStream)_objects[number]);
            Step();
        }
    }

    private void ReduceImage(PdfStream image)
    {
        var dictionary = image.Dictionary;
        var width = (Resolve(dictionary["Width"]) as PdfNumber)?.Int ?? 0;
        var height = (Resolve(dictionary["Height"]) as PdfNumber)?.Int ?? 0;
        // A picture never drawn on a page has no known resolution, so it is left as it is.
        if (Resolution(image, width, height) is not { } resolution) return;   // never drawn: unknowable, so untouched
        if (Components(image) is not { } components) return;

        var filters = StreamFilters.Filters(dictionary, Resolve);
        var wasJpeg = filters.Any(f => f.Name is "DCTDecode" or "DCT" or "JPXDecode");
        var wasJpeg2000 = filters.Any(f => f.Name == "JPXDecode");

        // A picture is only scaled down when it is sharper than the target resolution by more than the
        // threshold allows.
        var targetWidth = width;
        var targetHeight = height;
        // For example, with a target of 150 and a threshold of 1.5, only pictures sharper than 225
        // ppi are scaled. A 300 ppi picture of 2000 by 1000 pixels gives a scale of 0.5 and
        // becomes 1000 by 500.
        if (resolution > _settings.Resolution * _settings.Threshold)
        {
            var scale = _settings.Resolution / resolution;
            // Never smaller than one pixel, whatever the numbers work out to.
            targetWidth = Math.Max(1, (int)Math.Round(width * scale));
            targetHeight = Math.Max(1, (int)Math.Round(height * scale));
        }
        var scaled = targetWidth != width || targetHeight != height;

        // A picture kept at its own size is recoded only when the settings ask for it, and a JPEG 2000 never.
        var losslessWithNothingToFix = !scaled && (wasJpeg2000 || (wasJpeg ? !_settings.RecompressJpegs : !_settings.PhotosToJpeg));
        if (losslessWithNothingToFix) return;

        ImageCodec.Pixels pixels;
        try { pixels = ImageCodec.Decode(ImageDocument(image, width, height, components), width, height, components)!; }
        catch (PdfException) { return; }
        if (pixels is null) return;
        _cancel.ThrowIfCancellationRequested();

        // A scaled JPEG 2000 also counts as a JPEG here, so it is written back as DCT.
        var becomeJpeg = wasJpeg || _settings.PhotosToJpeg && ImageCodec.IsPhoto(pixels);
        // A raw picture that is neither a photo nor scaled has nothing to gain from this pass.
        if (!becomeJpeg && !scaled) return;

        pixels = ImageCodec.Resample(pixels, targetWidth, targetHeight);
        _cancel.ThrowIfCancellationRequested();

        byte[]? bytes;
        if (becomeJpeg)
        {
            bytes = ImageCodec.Jpeg(pixels, _settings.Quality);
            // A JPEG whose frame does not give the size and the number of channels asked for is not used.
            if (bytes is not null && ImageCodec.JpegFrame(bytes) != (targetWidth, targetHeight, components))
                bytes = null;
        }
        else bytes = ImageCodec.Flate(pixels);

        // A picture that was scaled down only has to come out smaller; one kept at its own size has to
        // save a tenth of it, so that a second pass does not chase a few percent of a picture round and
        // round.
        if (bytes is null || bytes.Length >= image.Data.Length * (scaled ? 1.0 : 0.9)) return;

        // Only the coding and the size change. ColorSpace, Decode, SMask and Mask stay in the
        // dictionary as they were. The old DecodeParms is cleared so that a JPEG carries none.
        foreach (var key in new[] { "Filter", "DecodeParms", "Length", "DL" }) dictionary[key] = null;
        dictionary["Width"] = new PdfNumber(targetWidth);
        dictionary["Height"] = new PdfNumber(targetHeight);
        // The decoded pixels are 8 bits a channel. Components already refused anything else.
        dictionary["BitsPerComponent"] = new PdfNumber(8);
        dictionary["Filter"] = new PdfName(becomeJpeg ? "DCTDecode" : "FlateDecode");
        if (!becomeJpeg) dictionary["DecodeParms"] = ImageCodec.FlateParameters(pixels);
        image.Data = bytes;
        _rewritten.Add(image);
        if (scaled) _imagesScaled++; else _imagesRecompressed++;
    }

    /// <summary>
    /// How many channels the image codes, or null when taking it out of its coding would lose something
    /// about it: a mask, something else's pixels are meant to go behind (a matte), a mapped channel whose
    /// values have a meaning of their own.
    ///
    /// <para>An indexed image is left alone for the same reason: its Decode array refers to the table
    /// rather than to the pixels, and has to agree with the number of entries the file declares.</para>
    /// </summary>
    private int? Components(PdfStream image)
    {
        var dictionary = image.Dictionary;
        var width = (Resolve(dictionary["Width"]) as PdfNumber)?.Int ?? 0;
        var height = (Resolve(dictionary["Height"]) as PdfNumber)?.Int ?? 0;
        // Pictures under 16 pixels on a side are left alone, as are those over 60 million pixels.
        // The long product keeps, for example, 50000 by 50000 from overflowing an int.
        if (width < 16 || height < 16 || (long)width * height > 60_000_000) return null;

        // F means the data lives in an external file, not in this stream.
        if (dictionary.ContainsKey("F") || Resolve(dictionary["ImageMask"]) is PdfBoolean { Value: true }) return null;
        if ((Resolve(dictionary["BitsPerComponent"]) as PdfNumber)?.Int != 8) return null;

        var filters = StreamFilters.Filters(dictionary, Resolve);
        if (filters.Any(f => f.Name is "JBIG2Decode" or "CCITTFaxDecode" or "CCF" or "Crypt")) return null;
        if (filters.Any(f => !StreamFilters.MediaFilters.Contains(f.Name) && !KnownFilters.Contains(f.Name))) return null;
        if (filters.Any(f => f.Name == "JPXDecode") && ((Resolve(dictionary["SMaskInData"]) as PdfNumber)?.Int is > 0
                || dictionary.ContainsKey("SMask"))) return null;
        if (Resolve(dictionary["Mask"]) is PdfArray) return null;
        if (Resolve(dictionary["SMask"]) is PdfStream { Dictionary: var smask } && smask.ContainsKey("Matte")) return null;

        var components = ColourComponents(dictionary["ColorSpace"]);
        if (components is null) return null;
        // Only the default Decode is accepted: 0 1 for every channel, for example 0 1 0 1 0 1 for
        // RGB. Any inverted or narrowed range refuses the picture.
        if (Resolve(dictionary["Decode"]) is PdfArray decode &&
            (decode.Count != components * 2 || Enumerable.Range(0, decode.Count).Any(n => Resolve(decode[n]) is not PdfNumber { Value: var expected } || expected != n % 2)))
            return null;

        return components;
    }

    /// <summary>1 or 3: how many channels one pixel has, given this colour space; null when it is anything else.</summary>
    private int? ColourComponents(PdfObject? value)
    {
        value = Resolve(value);
        switch (value)
        {
            case PdfName name:
                return name.Value switch { "DeviceGray" or "CalGray" => 1, "DeviceRGB" or "CalRGB" => 3, _ => null };
            case PdfArray { Count: > 0 } array:
                return NameOf(Resolve(array[0])) switch
                {
                    "CalGray" => 1,
                    "CalRGB" => 3,
                    "ICCBased" when array.Count > 1 && Resolve(array[1]) is PdfStream profile
                        && (Resolve(profile.Dictionary["N"]) as PdfNumber)?.Int is int n and (1 or 3) => n,
                    _ => null,
                };
            default:
                return null;
        }
    }

    /// <summary>
    /// A standalone document holding one image drawn over the whole of one page, so that the page
    /// coding does the scaling the same way it would anywhere else. The page is exactly the image's own
    /// size, which makes "a 75 dpi scan of a letter" and "a 600dpi scan of a business card" the same case
    /// to the codec.
    /// </summary>
    private byte[] ImageDocument(PdfStream image, int width, int height, int components)
    {
        var writer = new PdfRewriter { UseObjectStreams = false };
        var catalog = writer.Reserve();
        var pages = writer.Reserve();
        var page = writer.Reserve();
        var contents = writer.Reserve();
        var reserved = writer.Reserve();
        var copied = new Dictionary<int, PdfReference>();
        // Objects the copied keys refer to are pulled into this document on demand. Memoising them
        // in copied makes a ring end.
        PdfReference? Remap(int number)
        {
            if (copied.TryGetValue(number, out var existing)) return existing;
            var object_ = _file.Get(number);
            if (object_ is null or PdfNull) return null;
            var reference = writer.Reserve();
            copied[number] = reference;
            writer.Set(reference, Copy(object_, Remap)!);
            return reference;
        }

        // Only what says what the picture is: its size and its coding. Filter and DecodeParms travel with
        // it so that the picture still decodes.
        var wrapper = new PdfDictionary();
        // Decode, masks and the colour space are left out, so the decoded pixels are the coded
        // values alone.
        foreach (var key in new[] { "Type", "Subtype", "Width", "Height", "BitsPerComponent", "Filter", "DecodeParms" })
            if (image.Dictionary[key] is { } value) wrapper[key] = Copy(value, Remap);
        // Calibrated and ICC spaces are swapped for a device space with the same channel count,
        // only so the picture can be decoded here. The image's own ColorSpace in the file is
        // untouched.
        wrapper["ColorSpace"] = new PdfName(components == 1 ? "DeviceGray" : "DeviceRGB");
        writer.Set(reserved, new PdfStream(wrapper, image.Data));

        var w = width.ToString(CultureInfo.InvariantCulture);
        var h = height.ToString(CultureInfo.InvariantCulture);
        // Draws the picture over exactly width by height points from the origin, which is the
        // MediaBox, giving one pixel per point.
        writer.Set(contents, new PdfStream(new PdfDictionary(), System.Text.Encoding.ASCII.GetBytes($"q {w} 0 0 {h} 0 0 cm /Im Do Q")));
        writer.Set(page, new PdfDictionary
        {
            ["Type"] = new PdfName("Page"), ["Parent"] = pages,
            ["MediaBox"] = new PdfArray(new PdfObject[] { new PdfNumber(0), new PdfNumber(0), new PdfNumber(width), new PdfNumber(height) }),
            ["Resources"] = new PdfDictionary { ["XObject"] = new PdfDictionary { ["Im"] = reserved } },
            ["Contents"] = contents
        });
        writer.Set(pages, new PdfDictionary { ["Type"] = new PdfName("Pages"), ["Kids"] = new PdfArray([page]), ["Count"] = new PdfNumber(1) });
        writer.Set(catalog, new PdfDictionary { ["Type"] = new PdfName("Catalog"), ["Pages"] = pages });
        writer.Trailer["Root"] = catalog;
        return writer.Save();
    }

    // ---------------------------------------------------------------- structure and usage

    private void ScanStructure(List<int> reachable)
    {
        var fonts = new HashSet<PdfDictionary>();
        void Visit(PdfObject? value, PdfObject? self, int depth)
        {
            if (depth > 32) return;
            switch (value)
            {
                case PdfArray pieces:
                    // References are not followed: every reachable object is visited from the loop
                    // below on its own.
                    foreach (var item in pieces.Items) if (item is PdfArray or PdfDictionary) Visit(item, item, depth + 1);
                    return;
                case PdfDictionary dictionary:
                    foreach (var key in new[] { "Resources", "DR" })
                        if (Resolve(dictionary[key]) is PdfDictionary resources)
                        {
                            if (!_resourceOwners.TryGetValue(resources, out var list)) _resourceOwners[resources] = list = [];
                            // The owner is the object holding the Resources or DR key. Only pages,
                            // forms and Pages nodes can count as walked, so a font listed in a DR
                            // dictionary never passes FullyWalked and is not cut.
                            list.Add(self!);
                            if (Resolve(resources["Font"]) is PdfDictionary fontList)
                                foreach (var (_, entry) in fontList.Entries)
                                    if (Resolve(entry) is PdfDictionary fontValue)
                                    {
                                        if (!_fontUsers.TryGetValue(fontValue, out var users))
                                            _fontUsers[fontValue] = users = [];
                                        users.Add(resources);
                                    }
                        }
                    var subtype = NameOf(Resolve(dictionary["Subtype"]));
                    // CIDFonts are skipped, because they are reached through their Type0 parent.
                    if ((NameOf(Resolve(dictionary["Type"])) == "Font"
                         || subtype is "Type0" or "TrueType" or "Type1" or "MMType1" or "Type3"
                            && (dictionary.ContainsKey("BaseFont") || dictionary.ContainsKey("FontDescriptor")))
                        && subtype is not ("CIDFontType0" or "CIDFontType2")
                        && fonts.Add(dictionary))
                        _fonts.Add(dictionary);
                    foreach (var (_, entry) in dictionary.Entries)
                        if (entry is PdfArray or PdfDictionary) Visit(entry, entry, depth + 1);
                    return;
            }
        }

        foreach (var number in reachable)
        {
            var item = _objects[number];
            if (item is PdfStream stream) Visit(stream.Dictionary, stream, 0);
            else Visit(item, item, 0);
        }
    }

    /// <summary>
    /// A resource dictionary may be shared between pages; it can only be cut down once every page that
    /// shares it has been walked, because until then the fonts used on the pages not yet looked at are
    /// unknown and dropping anything would make their text disappear.
    /// </summary>
    private bool FullyWalked(PdfDictionary resources)
        => _resourceOwners.TryGetValue(resources, out var owners) &&
           owners.All(owner => _walked.Contains(owner) || owner is PdfDictionary { } d && NameOf(Resolve(d["Type"])) == "Pages");

    private void WalkPages()
    {
        foreach (var number in _file.Pages())
        {
            _cancel.ThrowIfCancellationRequested();
            if (_file.Get(number) is not PdfDictionary page) continue;
            _walked.Add(page);

            // For example, a UserUnit of 2 doubles every drawn size, which halves a picture's
            // resolution.
            var scale = (Resolve(page["UserUnit"]) as PdfNumber)?.Value is > 0 and var unit ? unit : 1;
            var matrix = new ContentMatrix(scale, 0, 0, scale, 0, 0);

            var resources = Resolve(_file.Inherited(page, "Resources")) as PdfDictionary;
            WalkContent(PageContent(page), resources, matrix, 0, new HashSet<PdfStream>());

            // Annotation appearances are walked for the text they show, so that the fonts they use are
            // known; the pictures in them do not count towards the size a picture is drawn at.
            if (Resolve(page["Annots"]) is PdfArray annotations)
            {
                // Turned off for annotations, so their pictures do not raise a picture's drawn
                // size.
                _countingPictures = false;
                foreach (var annotationValue in annotations.Items)
                    if (Resolve(annotationValue) is PdfDictionary annotation) WalkAppearances(annotation, matrix);
                _countingPictures = true;
            }
        }
    }

    /// <summary>A page's content streams, joined with a line break so an operator at the end of one cannot join the start of the next.</summary>
    private IReadOnlyList<Operation> PageContent(PdfDictionary page)
    {
        var assembled = new MemoryStream();
        var content = Resolve(page["Contents"]);
        foreach (var item in content is PdfArray array ? array.Items! : content is { } single ? [single] : [])
            if (Resolve(item) is PdfStream stream)
            {
                assembled.Write(_file.Decoded(stream));
                // The line break keeps the last operator of one stream from joining the first of
                // the next.
                assembled.WriteByte(0x0A);
            }
        return new ContentStream(assembled.ToArray()).Operations;
    }

    private void WalkAppearances(PdfDictionary annotation, ContentMatrix page)
    {
        if (Resolve(annotation["AP"]) is not PdfDictionary appearance) return;
        // Rect, not BBox alone: an appearance whose BBox is not the same shape as the annotation is scaled
        // into the annotation's Rect.
        var rect = Numbers(annotation["Rect"], 4);
        if (rect is null) return;
        // The Rect is normalised, so its corners may be given in either order.
        var (left, bottom) = (Math.Min(rect[0], rect[2]), Math.Min(rect[1], rect[3]));
        var (rectWidth, rectHeight) = (Math.Abs(rect[2] - rect[0]), Math.Abs(rect[3] - rect[1]));

        foreach (var name in new[] { "N", "R", "D" })
        {
            var entry = Resolve(appearance[name]);
            foreach (var candidate in entry is PdfDictionary dictionary
                         ? dictionary.Entries.Select(e => Resolve(e.Value)) : [entry])
                if (candidate is PdfStream form && Numbers(form.Dictionary["BBox"], 4) is { } box)
                {
                    var matrix = MatrixOf(form.Dictionary["Matrix"]);
                    var corners = new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) }
                        .Select(c => (matrix.A * c.Item1 + matrix.C * c.Item2 + matrix.E, matrix.B * c.Item1 + matrix.D * c.Item2 + matrix.F)).ToList();
                    var (xMin, yMin) = (corners.Min(c => c.Item1), corners.Min(c => c.Item2));
                    var (width, height) = (corners.Max(c => c.Item1) - xMin, corners.Max(c => c.Item2) - yMin);
                    if (width <= 1e-6 || height <= 1e-6 || rectWidth <= 1e-6 || rectHeight <= 1e-6) continue;
                    // The form's transformed BBox is stretched onto the Rect. For example, a BBox
                    // of 0 0 100 50 fitted to a Rect 200 by 100 gives rx = ry = 2.
                    var (rx, ry) = (rectWidth / width, rectHeight / height);
                    var toPage = new ContentMatrix(rx, 0, 0, ry, left - xMin * rx, bottom - yMin * ry);
                    WalkForm(form, toPage.Then(page), null, 0, new HashSet<PdfStream>());
                }
        }
    }

    /// <summary>A form drawn by the page or by another form: its own resources if it has any, otherwise its parent's.</summary>
    private void WalkForm(PdfStream form, ContentMatrix outer, PdfDictionary? parentResources, int depth, HashSet<PdfStream> stack)
    {
        // The depth cap and the stack stop a form that draws itself from going on for ever.
        if (depth > 12 || stack.Contains(form)) return;     // a form that draws itself says nothing new
        _walked.Add(form);
        var matrix = MatrixOf(form.Dictionary["Matrix"]).Then(outer);

        var own = Resolve(form.Dictionary["Resources"]) as PdfDictionary;
        // Rounds to thousandths, so a matrix of 0.5 and one of 0.5000001 count as the same.
        long Key(double value) => (long)Math.Round(value * 1000);
        // A form with its own resources is walked once for each rounded scale and rotation part
        // and each counting mode. Translation is left out of the key because moving a picture does
        // not change its resolution. A form without resources is always walked, because its fonts
        // depend on the parent that draws it.
        if (own is not null &&
            !_formsWalked.Add((form, _countingPictures, Key(matrix.A), Key(matrix.B), Key(matrix.C), Key(matrix.D))))
            return;
        var operations = _operations.TryGetValue(form, out var cached)
            ? cached
            : _operations[form] = new ContentStream(_file.Decoded(form)).Operations;
        var resources = own ?? parentResources;
        stack.Add(form);
        WalkContent(operations, resources, matrix, depth + 1, stack);
        stack.Remove(form);
    }

    private void WalkContent(IReadOnlyList<Operation> operations, PdfDictionary? resources, ContentMatrix start,
        int depth, HashSet<PdfStream> stack)
    {
        var saved = new Stack<(ContentMatrix, PdfDictionary?)>();
        var ctm = start;
        PdfDictionary? font = null;

        foreach (var operation in operations)
        {
            switch (operation.Name)
            {
                case "q": saved.Push((ctm, font)); continue;
                // A Q with nothing saved is ignored, not treated as an error.
                case "Q": if (saved.Count > 0) (ctm, font) = saved.Pop(); continue;

                case "cm":
                    // The new matrix is applied before the current one. A cm with fewer than six
                    // operands changes nothing.
                    if (operation.Operands.Length >= 6) ctm = ContentMatrix.Of(operation).Then(ctm);
                    continue;

                case "Tf":
                    // The font name is the operand before the size.
                    var fontName = operation.OperandFromEnd(1)?.Name;
                    font = fontName is not null
                        ? Resolve((Resolve(resources?["Font"]) as PdfDictionary)?[fontName]) as PdfDictionary
                        : null;
                    continue;

                case "Tj" or "'" or "\"": Shown(font, operation.OperandFromEnd(0)?.Bytes); continue;
                case "TJ":
                    foreach (var piece in operation.OperandFromEnd(0)?.Items ?? [])
                        Shown(font, piece.Bytes);
                    continue;

                case "Do":
                    if (operation.OperandFromEnd(0)?.Name is { } xobject
                        && Resolve(Resolve(resources?["XObject"]) is PdfDictionary objects ? objects[xobject] : null) is PdfStream drawn)
                        switch (NameOf(Resolve(drawn.Dictionary["Subtype"])))
                        {
                            case "Image": Drawn(drawn, ctm); continue;
                            case "Form": WalkForm(drawn, ctm, resources, depth, stack); continue;
                        }
                    continue;
            }
        }
    }

    private void Shown(PdfDictionary? font, byte[]? bytes)
    {
        // Only Type0 fonts collect codes, since only they are ever cut.
        if (font is null || bytes is null || NameOf(Resolve(font["Subtype"])) != "Type0") return;
        if (!_fontCodes.TryGetValue(font, out var set)) _fontCodes[font] = set = [];
        // Codes are read as two-byte big-endian pairs, as an Identity encoding uses them. An odd
        // trailing byte is ignored.
        for (var n = 0; n + 1 < bytes.Length; n += 2) set.Add(bytes[n] << 8 | bytes[n + 1]);
    }

    /// <summary>A picture in two different transforms is shown at its larger size; nothing here can ask for more than that.</summary>
    private void Drawn(PdfStream image, ContentMatrix ctm)
    {
        if (!_countingPictures) return;                    // not something the page shows
        // The drawn width is the length of the transformed unit x-vector, so rotation and skew do
        // not shrink it. For example, a cm of 0 200 -100 0 gives width 200 and height 100.
        var width = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B);
        var height = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D);
        if (width < 0.01 || height < 0.01) return;          // a picture squashed to nothing is not something to write bigger
        var current = _drawn.GetValueOrDefault(image);
        // Width and height each keep their own maximum, so the two can come from two different
        // drawings of the same picture.
        _drawn[image] = (Math.Max(current.Width, width), Math.Max(current.Height, height));
    }

    /// <summary>Pixels per inch: the direction the picture is accurate to, which is also the one it is limited by.</summary>
    private double? Resolution(PdfStream image, int width, int height)
    {
        if (!_drawn.TryGetValue(image, out var size)) return null;
        // Pixels per inch along the sharper-limited axis. For example, 3000 by 2000 pixels drawn
        // 720 by 360 points wide (10 by 5 inches) gives min(300, 400) = 300.
        return Math.Min(width / (size.Width / 72), height / (size.Height / 72));
    }

    private ContentMatrix MatrixOf(PdfObject? value) => Numbers(value, 6) is { } n
        ? new ContentMatrix(n[0], n[1], n[2], n[3], n[4], n[5]) : ContentMatrix.Identity;

    private double[]? Numbers(PdfObject? value, int count)
    {
        // Returns null if the array is short or holds anything but numbers. Items beyond count are
        // ignored.
        if (Resolve(value) is not PdfArray array || array.Count < count) return null;
        var numbers = new double[count];
        for (var n = 0; n < count; n++)
            if (Resolve(array[n]) is not PdfNumber number) return null;
            else numbers[n] = number.Value;
        return numbers;
    }
}
