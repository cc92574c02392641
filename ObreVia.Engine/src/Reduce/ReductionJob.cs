/*
 * Shrinks a PDF held in memory and returns the rewritten bytes. Run goes through a fixed order of
 * stages. It first copies every object reachable from the trailer's Root and Info into _objects,
 * then reads each page's content and annotation appearances to record how large each picture is
 * drawn and which two-byte codes each font shows. After that it re-encodes pictures, subsets
 * TrueType programs, re-deflates the remaining streams and merges duplicate streams, then hands
 * _objects to the writer. _objects is the shared working set: each stage replaces entries in it
 * and adds their numbers to _replaced, so later stages leave those entries alone. What the reading
 * stage records (_pictureUses, _fontCodes, _unknownFonts, _textUncertain) limits how far the
 * picture and font stages may go, and nothing ever clears these collections.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Text;

namespace ObreVia.Engine.Reduce;

/// <summary>
/// One file reduction: keep what the document reaches, find where its pictures are drawn, then rewrite
/// pictures, fonts and streams.
/// </summary>
internal sealed class ReductionJob
{
    /// <summary>
    /// The opened source file, which supplies the cross-reference entries, the trailer, the page
    /// list and decoded stream data for every stage.
    /// </summary>
    private readonly PdfFile _file;
    private readonly ReductionSettings _settings;
    /// <summary>
    /// Null leaves pictures that would need JPEG: DCT sources are then never decoded, and
    /// re-encoding can only produce FlateDecode output.
    /// </summary>
    private readonly IPictureCodec? _codec;
    private readonly bool _subsetFonts;
    private readonly CancellationToken _cancel;
    /// <summary>
    /// Pictures under 64 by 64, that is 4,096 pixels, are never rewritten; a 60 by 60 picture
    /// (3,600) is skipped, while a 100 by 50 one (5,000) is considered.
    /// </summary>
    private const int SmallestPicture = 64 * 64;

    // Cap on how many pixels one picture may declare. A declared 1,000,000 by 1,000,000 picture passes
    // the shape checks, so without this an 80-byte object can ask for terabytes (zip bomb). Roughly 100
    // megapixels.
    private const long LargestPicture = 100_000_000;
    /// <summary>
    /// Working set keyed by object number. It is kept sorted so MergeIdenticalStreams, walking it
    /// in ascending order, always meets the lowest number of a duplicate group first and keeps that
    /// one.
    /// </summary>
    private readonly SortedDictionary<int, PdfObject> _objects = new();
    /// <summary>
    /// Numbers that some stage has already rewritten. SubsetFonts and CompressStreams skip these,
    /// so a freshly encoded picture or subset program is never decoded and re-filtered a second
    /// time.
    /// </summary>
    private readonly HashSet<int> _replaced = new();
    /// <summary>
    /// For each picture object number, the largest width and height in inches at which any content
    /// draws it.
    /// </summary>
    private readonly Dictionary<int, PictureUse> _pictureUses = new();
    /// <summary>
    /// Keyed by reference identity, so two font dictionaries with equal entries still count as
    /// separate fonts with separate code sets.
    /// </summary>
    private readonly Dictionary<PdfDictionary, HashSet<int>> _fontCodes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Fonts reachable from resources whose content was never read; SubsetFonts keeps their
    /// programs whole.
    /// </summary>
    private readonly HashSet<PdfDictionary> _unknownFonts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Every resource dictionary that ReadContent was handed; FindUses treats resources missing
    /// from here as drawn in an unknown way.
    /// </summary>
    private readonly HashSet<PdfDictionary> _readResources = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Page dictionaries whose content FindUses read.
    /// </summary>
    private readonly HashSet<PdfDictionary> _readPages = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Parsed operations per stream. Besides caching, the presence of a key is what FindUses takes
    /// as proof that a stream's content was read.
    /// </summary>
    private readonly Dictionary<PdfStream, IReadOnlyList<Operation>> _parsed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Forms on the current reading path; a form already in the set is not entered again, which
    /// ends cycles of forms that draw each other.
    /// </summary>
    private readonly HashSet<PdfStream> _formsOpen = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Once set, SubsetFonts returns without touching any program, because the recorded codes may
    /// then be incomplete.
    /// </summary>
    private bool _textUncertain;

    // How often a form may be drawn, across the whole file. Nesting depth and the active set bound
    // one path, but overlapping forms make the number of draws multiply at every level, so only a
    // file-wide count ends a job whose output can never be written.
    private int _formsDrawn;

    /// <summary>
    /// With 200,000 draws the reading stops; FindUses then treats the shown text as uncertain.
    /// </summary>
    private const int MaximumFormsDrawn = 200_000;
    /// <summary>
    /// Set by Draw when the file-wide count is passed; FindUses turns it into _textUncertain, since
    /// the remaining content was never read.
    /// </summary>
    private bool _readingStopped;

    /// <summary>Picture streams that were re-encoded.</summary>
    public int PicturesReduced { get; private set; }

    /// <summary>Embedded font programs that were subset.</summary>
    public int FontsSubset { get; private set; }

    /// <summary>Objects that no page reached.</summary>
    public int ObjectsRemoved { get; private set; }

    /// <summary>
    /// Opens the file at construction; Run does all of the work, and every collection it fills
    /// stays populated afterwards.
    /// </summary>
    public ReductionJob(byte[] data, string? password, ReductionSettings settings, IPictureCodec? codec,
        bool subsetFonts, CancellationToken cancel)
    {
        _file = PdfFile.Open(data, password, allowStreams: true);
        _settings = settings;
        _codec = codec;
        _subsetFonts = subsetFonts;
        _cancel = cancel;
    }

    public byte[] Run()
    {
        // Reachability comes first because every later stage walks only _objects, so an unreached
        // object is neither rewritten nor written.
        CollectReachable();
        // The encryption dictionary is no part of what the catalog reaches, yet the copy is written
        // encrypted with it, so it goes along as it stands.
        if (EncryptNumber is { } encrypt && _file.Get(encrypt) is { } encryption)
        {
            // Added after the walk, because Enqueue skips the encryption number on purpose.
            _objects[encrypt] = encryption;
        }

        // Counts the entries that are not free and subtracts what was kept; for example, 120
        // listed objects with 100 kept gives 20. Math.Max holds the count at zero if the kept set,
        // which includes the encryption object added above, is larger than the listed entries.
        ObjectsRemoved = Math.Max(_file.Entries.Count(entry => entry.Value.Kind != PdfFile.EntryKind.Free) - _objects.Count, 0);
        _cancel.ThrowIfCancellationRequested();

        // Must run before ReducePictures and SubsetFonts, which read the sizes, codes and
        // uncertainty it records.
        FindUses();
        _cancel.ThrowIfCancellationRequested();

        // Pictures go before CompressStreams, so re-encoded pictures are already in _replaced and
        // are not deflated again.
        ReducePictures();
        _cancel.ThrowIfCancellationRequested();

        if (_subsetFonts)
        {
            // Runs before CompressStreams for the same reason: a subset program is marked as
            // replaced and keeps its own deflate.
            SubsetFonts();
        }

        _cancel.ThrowIfCancellationRequested();
        CompressStreams();
        _cancel.ThrowIfCancellationRequested();
        // Merging comes last so the streams are compared in their final form; a later rewrite
        // could otherwise make two merged copies differ, or leave equal ones apart.
        MergeIdenticalStreams();
        _cancel.ThrowIfCancellationRequested();

        // The writer receives the encryption number separately, so it can write that object as it
        // stands and point the trailer at it.
        return new CompactWriter(_file, _objects, EncryptNumber).Write();
    }

    /// <summary>
    /// Null when the trailer has no Encrypt entry or holds it directly rather than as a reference.
    /// </summary>
    private int? EncryptNumber => (_file.Trailer["Encrypt"] as PdfReference)?.Number;

    /// <summary>
    /// Reads only the working set, so a pruned number gives null.
    /// </summary>
    private PdfObject? Get(int number) => _objects.TryGetValue(number, out var value) ? value : null;

    /// <summary>
    /// Follows a chain of references, preferring rewritten objects in _objects and falling back to
    /// the file. It stops after 32 hops; a chain that still ends on a reference, such as two
    /// objects pointing at each other, yields null.
    /// </summary>
    private PdfObject? Resolve(PdfObject? value)
    {
        for (var depth = 0; value is PdfReference reference && depth < 32; depth++)
        {
            value = Get(reference.Number) ?? _file.Get(reference);
        }

        return value is PdfReference ? null : value;
    }

    private static string? NameOf(PdfObject? value) => (value as PdfName)?.Value;

    // ------------------------------------------------------------------------------------- pruning

    private void CollectReachable()
    {
        // Objects whose contents still have to be walked. Each number is stored in _objects before
        // it is pushed, and stored numbers are never queued again, so every object is walked once
        // and reference cycles end.
        var pending = new Stack<PdfObject>();
        // Root and Info are the only starting points; any object that neither reaches is dropped
        // from the output.
        Enqueue(_file.Trailer["Root"], 0);
        Enqueue(_file.Trailer["Info"], 0);

        while (pending.Count > 0)
        {
            var value = pending.Pop();
            // Each popped object starts again at depth 0, so the depth limit bounds nesting within
            // one object, not the length of a reference chain. For a stream only its dictionary is
            // walked, since references can appear there and not in its data.
            Enqueue(value is PdfStream ps ? ps.Dictionary : value, 0);
        }

        void Enqueue(PdfObject? value, int depth)
        {
            switch (value)
            {
                // Numbers already kept and the encryption number are passed over; Run adds the
                // latter itself.
                case PdfReference reference when !_objects.ContainsKey(reference.Number) && reference.Number != EncryptNumber:
                    // A number that is missing from the cross-reference or marked free is not
                    // kept; the reference to it stays in its referrer as it is.
                    if (!_file.Entries.TryGetValue(reference.Number, out var entry) || entry.Kind == PdfFile.EntryKind.Free)
                    {
                        break;
                    }

                    // A number whose object cannot be read is left out in the same way.
                    var resolved = _file.Get(reference.Number);
                    if (resolved == null)
                    {
                        break;
                    }

                    // Cross-reference and object streams are rebuilt by the writer, never copied.
                    if (resolved is PdfStream streamObject && streamObject.Dictionary["Type"] is PdfName structural
                        && structural.Value is "XRef" or "ObjStm")
                    {
                        break;
                    }

                    // Private application data under /PieceInfo and a page's /Thumb are never drawn.
                    var copied = WithoutPrivateData(resolved);
                    // The cleaned copy is what gets stored and walked, so objects reached only
                    // through /PieceInfo or /Thumb are never collected.
                    _objects[reference.Number] = copied;
                    pending.Push(copied);
                    break;
                // Beyond 256 levels of nesting nothing deeper is followed, which bounds the
                // recursion on hostile nesting.
                case PdfArray array when depth < 256:
                    foreach (var item in array.Items)
                    {
                        Enqueue(item, depth + 1);
                    }
                    break;
                case PdfDictionary dictionary when depth < 256:
                    foreach (var (_, item) in dictionary.Entries)
                    {
                        Enqueue(item, depth + 1);
                    }
                    break;
                case PdfStream stream when depth < 256:
                    Enqueue(stream.Dictionary, depth + 1);
                    break;
            }
        }
    }

    /// <summary>
    /// The generation to put in a rewritten reference: the cross-reference's generation for an
    /// object stored directly in the file, 0 for any other kind of entry.
    /// </summary>
    private int Generation(int number) =>
        _file.Entries.TryGetValue(number, out var entry) && entry.Kind == PdfFile.EntryKind.InFile ? entry.Generation : 0;

    /// <summary>
    /// Removes an application's private data (/PieceInfo) and, from a page dictionary, its /Thumb. Neither
    /// is drawn, so the page displays the same without them.
    /// </summary>
    private static PdfObject WithoutPrivateData(PdfObject value)
    {
        // && binds before ||, so /Thumb counts only on a page, while /PieceInfo counts on any
        // dictionary.
        static bool HasPrivate(PdfDictionary dictionary) =>
            dictionary.ContainsKey("PieceInfo") || NameOf(dictionary["Type"]) == "Page" && dictionary.ContainsKey("Thumb");

        static PdfDictionary Clean(PdfDictionary dictionary)
        {
            // The copy takes the changes, so the dictionary obtained from the file is left
            // untouched; setting a key to null drops it, as the later rewrites do with DecodeParms
            // and DL.
            var copy = dictionary.Copy();
            copy["PieceInfo"] = null;
            if (NameOf(copy["Type"]) == "Page")
            {
                copy["Thumb"] = null;
            }

            return copy;
        }

        return value switch
        {
            PdfDictionary dictionary when HasPrivate(dictionary) => Clean(dictionary),
            PdfStream stream when HasPrivate(stream.Dictionary) => new PdfStream(Clean(stream.Dictionary), stream.Data),
            _ => value
        };
    }

    // ------------------------------------------------------------------------------ stream decoding

    /// <summary>Filters that FullyDecoded can undo. Anything else leaves the stream as it is.</summary>
    private static readonly HashSet<string> Decodable = new() { "FlateDecode", "Fl", "LZWDecode", "LZW", "ASCIIHexDecode", "AHx", "ASCII85Decode", "A85", "RunLengthDecode", "RL" };

    /// <summary>The chain fully decoded, or null when some link cannot be undone.</summary>
    private byte[]? FullyDecoded(PdfStream stream)
    {
        // The links come back in decode order, and each one consumes the output of the link before
        // it.
        var links = StreamFilters.Filters(stream.Dictionary, Resolve);
        var data = stream.Data;
        foreach (var (name, parms) in links)
        {
            // A single link outside the list, such as an image filter, makes the whole chain count
            // as undecodable, so the stream is left alone.
            if (!Decodable.Contains(name))
            {
                return null;
            }

            // The TIFF predictor is only undone for 8-bit components.
            var predictor = (parms?["Predictor"] as PdfNumber)?.Int ?? 1;
            var bits = (parms?["BitsPerComponent"] as PdfNumber)?.Int ?? 8;
            // For example, Predictor 2 over 1-bit components gives null, while PNG predictors (10
            // and above) reach Predict for any bit depth.
            if (predictor == 2 && bits != 8)
            {
                return null;
            }

            switch (name)
            {
                case "FlateDecode" or "Fl":
                    {
                        // Damaged zlib data gives null rather than partial output, so a broken
                        // stream is kept exactly as it was.
                        var inflated = StrictInflate(data);
                        if (inflated == null)
                        {
                            return null;
                        }

                        // The predictor is undone after inflating, using the same link's
                        // parameters.
                        data = StreamFilters.Predict(inflated, parms);
                        break;
                    }
                case "LZWDecode" or "LZW":
                    data = StreamFilters.Predict(StreamFilters.Lzw(data, parms), parms);
                    break;
                case "AHx" or "ASCIIHexDecode":
                    data = StreamFilters.AsciiHex(data);
                    break;
                case "A85" or "ASCII85Decode":
                    data = StreamFilters.Ascii85(data);
                    break;
                // Only RunLength can reach this branch, since the Decodable check above admits
                // nothing else.
                default:
                    data = StreamFilters.RunLength(data);
                    break;
            }
        }

        return data;
    }

    /// <summary>Inflates a zlib stream, or returns null when the data is not valid zlib.</summary>
    internal static byte[]? StrictInflate(byte[] data)
    {
        // Empty data yields an empty result without going through the decompressor.
        if (data.Length == 0)
        {
            return Array.Empty<byte>();
        }

        try
        {
            var output = new MemoryStream();
            using (var inflater = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                inflater.CopyTo(output);
            }

            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            // ZLibStream reports malformed data as InvalidDataException; any other exception still
            // propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// Writes the zlib wrapper (header and Adler-32) that FlateDecode expects, at the smallest size
    /// ZLibStream offers, which trades time for size.
    /// </summary>
    internal static byte[] Deflate(byte[] data)
    {
        var output = new MemoryStream();
        // leaveOpen keeps output readable after the compressor is disposed; disposing is what
        // flushes the final block before ToArray.
        using (var deflater = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            deflater.Write(data);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Every fully-decodable stream that was not rewritten yet is re-filtered with FlateDecode at the
    /// smallest size, when that saves more than a few bytes.
    /// </summary>
    private void CompressStreams()
    {
        // Iterates a snapshot, because the loop assigns into _objects.
        foreach (var (number, value) in _objects.ToList())
        {
            // Streams already rewritten and metadata are left as they are.
            if (value is not PdfStream stream || _replaced.Contains(number) || NameOf(stream.Dictionary["Type"]) == "Metadata")
            {
                continue;
            }

            _cancel.ThrowIfCancellationRequested();
            // DCT pictures and any chain holding another filter come back null here and are kept
            // as they are.
            var decoded = FullyDecoded(stream);
            if (decoded == null)
            {
                continue;
            }

            // FullyDecoded has already undone every predictor, so the new data is plain deflate
            // with no predictor.
            var deflated = Deflate(decoded);

            // The longer dictionary costs a few bytes, so a saving below that keeps the original.
            if (deflated.Length + 16 >= stream.Data.Length)
            {
                // For example, a 1,000-byte stream that deflates to 990 bytes is kept (990 + 16 ≥
                // 1,000), while one that deflates to 980 bytes is replaced.
                continue;
            }

            var dictionary = stream.Dictionary.Copy();
            // Parameters that belonged to the old chain would mis-decode the new data, so they are
            // dropped.
            dictionary["DecodeParms"] = null;
            dictionary["Filter"] = new PdfName("FlateDecode");
            _objects[number] = new PdfStream(dictionary, deflated);
            _replaced.Add(number);
        }
    }

    /// <summary>
    /// Streams with the same dictionary and the same data are merged: the lowest number survives and
    /// every reference to a later copy is pointed at it.
    /// </summary>
    private void MergeIdenticalStreams()
    {
        // Repeated so that streams only made equal by a merge of what they point at merge in turn.
        for (var pass = 0; pass < 3; pass++)
        {
            // seen maps a content key to the first, and therefore lowest, number carrying it;
            // merged maps each later duplicate to that survivor.
            var seen = new Dictionary<string, int>();
            var merged = new Dictionary<int, int>();

            foreach (var (number, value) in _objects)
            {
                // The encryption object never takes part in a merge, so the number Run hands the
                // writer always survives.
                if (value is not PdfStream stream || number == EncryptNumber)
                {
                    continue;
                }

                var header = stream.Dictionary.Copy();
                // Length is left out of the key, so two copies that differ only in it still match;
                // the data hash settles whether the contents are equal.
                header["Length"] = null;
                var serialized = PdfSerializer.Serialize(header);
                // The key is the serialized header, a zero byte and the SHA-256 of the data,
                // hashed again. The zero byte keeps the header bytes and the data hash from
                // running together.
                byte separator = 0;
                var data = SHA256.HashData(stream.Data);
                var buffer = new byte[serialized.Length + 1 + data.Length];
                var offset = 0;
                serialized.AsSpan().CopyTo(buffer.AsSpan(offset));
                offset += serialized.Length;
                buffer[offset] = separator;
                offset++;
                data.AsSpan().CopyTo(buffer.AsSpan(offset));
                offset += data.Length;
                var key = Convert.ToHexString(SHA256.HashData(buffer));

                // Because _objects is walked in ascending order, the earlier number is always the
                // lower one.
                if (seen.TryGetValue(key, out var earlier))
                {
                    merged[number] = earlier;
                    continue;
                }

                seen[key] = number;
            }

            // A pass that merges nothing ends the loop. At most three passes run, so for example
            // two forms that differ only in pointing at two identical pictures merge on the second
            // pass.
            if (merged.Count == 0)
            {
                return;
            }

            foreach (var number in merged.Keys)
            {
                // Duplicates are removed before repointing, so only surviving objects are walked
                // below.
                _objects.Remove(number);
            }

            // Each survivor's reference carries the generation it is written with, so the
            // repointed references agree with it.
            var repoint = merged.ToDictionary(pair => pair.Key, pair => new PdfReference(pair.Value, Generation(pair.Value)));
            foreach (var (_, value) in _objects)
            {
                // Changes the surviving objects in place; every reference to a removed number now
                // points at its survivor.
                Repoint(value, repoint);
            }
        }
    }

    /// <summary>
    /// Replaces, in place, every reference to a merged number with the survivor's reference.
    /// Anything that is not a reference is searched down to 256 levels, and deeper values are left
    /// as they are.
    /// </summary>
    private static void Repoint(PdfObject? value, Dictionary<int, PdfReference> merged, int depth = 0)
    {
        if (depth > 256)
        {
            return;
        }

        switch (value)
        {
            case PdfArray array:
                for (var i = 0; i < array.Items.Count; i++)
                {
                    if (array.Items[i] is PdfReference reference && merged.TryGetValue(reference.Number, out var winner))
                    {
                        array.Items[i] = winner;
                    }
                    else
                    {
                        Repoint(array.Items[i], merged, depth + 1);
                    }
                }
                break;
            case PdfDictionary dictionary:
                // A snapshot of the entries, because the loop writes back into the same
                // dictionary.
                foreach (var (key, item) in dictionary.Entries.ToList())
                {
                    if (item is PdfReference reference && merged.TryGetValue(reference.Number, out var winner))
                    {
                        dictionary[key] = winner;
                    }
                    else
                    {
                        Repoint(item, merged, depth + 1);
                    }
                }
                break;
            case PdfStream stream:
                Repoint(stream.Dictionary, merged, depth + 1);
                break;
        }
    }

    // ------------------------------------------------------------------------ embedded font programs

    /// <summary>
    /// Removes the glyphs nothing in the file shows from embedded TrueType programs. Only Type0 fonts
    /// with an Identity encoding over a CIDFontType2 descendant are subset; any other use of a program
    /// keeps it whole.
    /// </summary>
    private void SubsetFonts()
    {
        // Uncertain text means some program may show codes that were never recorded, so every
        // program stays whole.
        if (_textUncertain)
        {
            return;
        }

        // null means every glyph stays.
        var glyphs = new Dictionary<int, HashSet<int>?>();
        // Whole replaces any set collected so far, so one use that cannot be accounted for
        // outweighs every narrow one.
        void Whole(int file) => glyphs[file] = null;
        // For each program, the dictionaries that name it; they receive the subset tag once the
        // program has been replaced.
        var owners = new Dictionary<int, List<(PdfDictionary Font, PdfDictionary Descendant, PdfDictionary Descriptor)>>();

        foreach (var font in FontDictionaries())
        {
            // Descendant fonts found on their own are skipped; they are handled through their
            // Type0 parent below.
            var subtype = NameOf(Resolve(font["Subtype"]));
            if (subtype is "CIDFontType0" or "CIDFontType2")
            {
                continue;
            }

            if (subtype != "Type0")
            {
                // A simple font using the same TrueType program shows one-byte codes that were
                // never recorded, so that program stays whole.
                if (Resolve(font["FontDescriptor"]) is PdfDictionary fontDescriptor &&
                    fontDescriptor["FontFile2"] is PdfReference whole)
                {
                    Whole(whole.Number);
                }

                continue;
            }

            // A Type0 font that lacks this chain names no FontFile2 program by reference, so it
            // neither narrows nor keeps any program.
            if (Resolve(font["DescendantFonts"]) is not PdfArray descendants || descendants.Count < 1 ||
                Resolve(descendants[0]) is not PdfDictionary descendant ||
                Resolve(descendant["FontDescriptor"]) is not PdfDictionary descriptor ||
                descriptor["FontFile2"] is not PdfReference fontFile)
            {
                continue;
            }

            var file = fontFile.Number;
            var encoding = NameOf(Resolve(font["Encoding"]));
            var identity = encoding == "Identity-H" || encoding == "Identity-V";
            // Null means the CIDToGIDMap cannot be read, which sends the program to Whole below.
            var map = GlyphMap(descendant);

            // Without an Identity encoding a code is not a CID, so the shown codes say nothing about glyphs.
            if (!identity || NameOf(Resolve(descendant["Subtype"])) != "CIDFontType2" || map == null ||
                _unknownFonts.Contains(font))
            {
                Whole(file);
                continue;
            }

            // GID 0 is .notdef, drawn for every unmappable character: it must stay no matter what.
            if (!glyphs.TryGetValue(file, out var keep))
            {
                // A program's first narrow use creates its set; a later Whole for the same program
                // still turns it to null.
                glyphs[file] = keep = new HashSet<int> { 0 };
                owners[file] = new List<(PdfDictionary, PdfDictionary, PdfDictionary)>();
            }

            if (keep == null)
            {
                // Some other use draws this font without saying how, so every glyph stays.
                continue;
            }

            owners[file].Add((font, descendant, descriptor));
            // A font that was read but showed no text adds nothing, so its program keeps only
            // glyph 0.
            foreach (var code in _fontCodes.GetValueOrDefault(font) ?? [])
            {
                // With an empty map the code is the glyph index (code 300 gives glyph 300). With a
                // 256-entry map, code 5 gives map[5] and code 300 falls to glyph 0.
                var gid = map.Length == 0 ? code : code < map.Length ? map[code] : 0;
                keep.Add(gid);
            }
        }

        foreach (var (file, list) in glyphs)
        {
            // Programs kept whole, programs pruned from the working set and programs already
            // rewritten are passed over.
            if (list is HashSet<int> used && Get(file) is PdfStream program && !_replaced.Contains(file))
            {
                _cancel.ThrowIfCancellationRequested();
                var old = FullyDecoded(program);
                if (old == null)
                {
                    continue;
                }

                // The indexes are sorted ascending and the out-of-range ones dropped before being
                // handed to the subsetter; the same sorted list feeds the tag.
                var gids = used.Where(gid => gid is >= 0 and <= ushort.MaxValue).Order().Select(gid => (ushort)gid).ToArray();
                var subset = FontSubsetter.Subset(old, gids);
                // The subset must save more than a tenth: a 100,000-byte program has to come down
                // below 90,000 bytes.
                if (subset == null || subset.Length >= old.Length * 0.9)
                {
                    continue;
                }

                var dictionary = program.Dictionary.Copy();
                // Length1 carries the uncompressed length of the new program.
                dictionary["Length1"] = new PdfNumber(subset.Length);
                dictionary["DecodeParms"] = null;
                dictionary["Filter"] = new PdfName("FlateDecode");
                _objects[file] = new PdfStream(dictionary, Deflate(subset));
                _replaced.Add(file);
                FontsSubset++;
                // Renaming happens only for a program that was actually replaced, so a kept
                // program keeps its names.
                Tag(owners[file], file, gids);
            }
        }
    }

    /// <summary>
    /// Every dictionary that looks like a font: one with a Subtype and a BaseFont whose Type is /Font or
    /// missing, and every Type0 font.
    /// </summary>
    private List<PdfDictionary> FontDictionaries()
    {
        var found = new List<PdfDictionary>();
        // Visited values are tracked by identity, so a dictionary reached by several paths is
        // listed once. References are not followed, because the loop below visits every kept
        // object directly.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);

        void Visit(PdfObject? value, int depth)
        {
            if (depth > 64 || value == null || value is PdfReference || !seen.Add(value))
            {
                return;
            }

            switch (value)
            {
                case PdfDictionary dictionary:
                    // && binds before ||: a dictionary counts when it has a Subtype, a Type of
                    // /Font or none, and a BaseFont, or when its Subtype is Type0.
                    if (dictionary.ContainsKey("Subtype") && NameOf(dictionary["Type"]) is "Font" or null
                            && dictionary.ContainsKey("BaseFont") || NameOf(dictionary["Subtype"]) == "Type0")
                    {
                        found.Add(dictionary);
                    }

                    foreach (var (_, item) in dictionary.Entries)
                    {
                        Visit(item, depth + 1);
                    }
                    break;
                case PdfArray array:
                    foreach (var item in array.Items)
                    {
                        Visit(item, depth + 1);
                    }
                    break;
                case PdfStream stream:
                    Visit(stream.Dictionary, depth + 1);
                    break;
            }
        }

        foreach (var (_, value) in _objects)
        {
            Visit(value, 0);
        }

        return found;
    }

    /// <summary>
    /// The glyph indexes a two-byte code selects. An empty map means the code is the glyph index (no
    /// CIDToGIDMap, or /Identity); null means the map cannot be read.
    /// </summary>
    private int[]? GlyphMap(PdfDictionary descendant)
    {
        // A missing map or /Identity means each CID is its own glyph index.
        var map = Resolve(descendant["CIDToGIDMap"]);
        if (map == null || NameOf(map) == "Identity")
        {
            return Array.Empty<int>();
        }

        // A map that is not a decodable stream leaves the font whole.
        if (map is not PdfStream stream || FullyDecoded(stream) is not { } bytes)
        {
            return null;
        }

        // Two bytes per CID, high byte first; bytes 01 2C at positions 2n and 2n+1 map CID n to
        // glyph 300. An odd trailing byte is dropped.
        var result = new int[bytes.Length / 2];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = (bytes[2 * index] << 8) | bytes[2 * index + 1];
        }

        return result;
    }

    /// <summary>
    /// Gives a subset font the six-letter tag its name must carry, the same in every dictionary that
    /// shares the program, unless the name is already tagged.
    /// </summary>
    private static void Tag(List<(PdfDictionary Font, PdfDictionary Descendant, PdfDictionary Descriptor)> owners,
        int file, ushort[] glyphs)
    {
        // The first six bytes of a SHA-256 over the program number and its glyph list, each taken
        // modulo 26 onto A to Z (byte 27 gives 'B'). The same program and glyph set always give
        // the same tag.
        var tag = new string(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes($"{file}:{string.Join(",", glyphs)}"))
            .Take(6).Select(b => (char)('A' + (b % 26))).ToArray());

        void Rename(PdfDictionary dictionary, string key, string tag)
        {
            // A name that already starts with six capitals and a plus sign keeps its existing tag.
            if (dictionary[key] is PdfName name && !SubsetTag.IsMatch(name.Value))
            {
                dictionary[key] = new PdfName(tag + "+" + name.Value);
            }
        }

        foreach (var (font, descendant, descriptor) in owners)
        {
            Rename(font, "BaseFont", tag);
            Rename(descendant, "BaseFont", tag);
            Rename(descriptor, "FontName", tag);
        }
    }

    private static readonly Regex SubsetTag = new("^[A-Z]{6}\\+", RegexOptions.CultureInvariant);

    // ------------------------------------------------------------------------------ picture streams

    private sealed class PictureUse
    {
        /// <summary>
        /// Sizes in inches, since Draw divides the user-space length by 72.
        /// </summary>
        public double Width;
        public double Height;
        /// <summary>
        /// Set when some draw cannot be measured; ReducePicture then keeps the picture at its own
        /// size.
        /// </summary>
        public bool Unknown;
    }

    /// <summary>
    /// Finds where each picture is drawn and how large it appears there, and which codes the text shows
    /// in each font. Page contents and the appearances of every annotation are read; anything else that
    /// may be drawn is marked as drawn at an unknown size.
    /// </summary>
    private void FindUses()
    {
        foreach (var pageReference in _file.Pages())
        {
            _cancel.ThrowIfCancellationRequested();
            // A page dropped during pruning is not in the working set and is not read.
            if (Get(pageReference.Number) is not PdfDictionary page)
            {
                continue;
            }

            // Recorded so the resource check below treats this page's own resources as read.
            _readPages.Add(page);

            // /UserUnit scales the default user space, so a picture's drawn size scales with it.
            var unit = (Resolve(page["UserUnit"]) as PdfNumber)?.Value is > 0 and var u ? u : 1;
            // Each page starts from the identity matrix with no font selected, at depth 0.
            // /UserUnit is taken only when it is positive; otherwise it is 1. Resources may come
            // from an ancestor in the page tree.
            ReadContent(PageContent(page), Resolve(Inherited(page, "Resources")) as PdfDictionary,
                ContentMatrix.Identity, null, unit, 0);

            if (Resolve(page["Annots"]) is PdfArray annotations)
            {
                foreach (var item in annotations.Items)
                {
                    if (Resolve(item) is PdfDictionary annotation)
                    {
                        // Annotation appearances are read at the page's unit.
                        ReadAppearances(annotation, unit);
                    }
                }
            }
        }

        // The form's default resources may be drawn by any field, at no known size.
        var acroForm = Resolve(_file.Catalog?["AcroForm"]) as PdfDictionary;
        // Marking the form's default resources as unknown keeps their fonts whole and their
        // pictures at full size.
        if (Resolve(acroForm?["DR"]) is PdfDictionary defaults)
        {
            MarkUnknown(defaults, 0);
        }

        // Resources no content was read through, or held by content that was never read, may be drawn
        // at any size, and a graphics state that sets a font makes the shown text unknown.
        foreach (var (_, value) in _objects)
        {
            // The check below applies both to stream dictionaries and to plain dictionaries.
            var dictionary = value is PdfStream s ? s.Dictionary : value as PdfDictionary;
            if (dictionary == null)
            {
                continue;
            }

            // A stream counts as read once it has been parsed. A dictionary counts as read when it
            // is a read page or a page-tree node, whose inherited resources reach content through
            // its pages. For example, a form that no content draws was never parsed, so every
            // picture in its resources becomes unknown.
            var contentRead = value is PdfStream read ? _parsed.ContainsKey(read) : _readPages.Contains(dictionary) || dictionary.ContainsKey("Kids");
            if (Resolve(dictionary["Resources"]) is PdfDictionary ownResources && (!contentRead || !_readResources.Contains(ownResources)))
            {
                MarkUnknown(ownResources, 0);
            }

            // A graphics state with a Font entry can change the font without Tf, so codes may end
            // up under a font that was never recorded.
            if (NameOf(dictionary["Type"]) == "ExtGState" && dictionary.ContainsKey("Font"))
            {
                _textUncertain = true;
            }

            if (Resolve(dictionary["ExtGState"]) is PdfDictionary extended)
            {
                foreach (var (_, item) in extended.Entries)
                {
                    if (Resolve(item) is PdfDictionary state && state.ContainsKey("Font"))
                    {
                        _textUncertain = true;
                    }
                }
            }
        }

        if (_readingStopped)
        {
            _textUncertain = true;
        }
    }

    /// <summary>
    /// The first node on the way up the Parent chain that holds the key wins; the walk stops after
    /// 64 levels and then returns null.
    /// </summary>
    private PdfObject? Inherited(PdfDictionary page, string key)
    {
        var level = 0;
        for (PdfDictionary? node = page; node != null && level < 64; node = Resolve(node["Parent"]) as PdfDictionary, level++)
        {
            if (node[key] is { } value)
            {
                return value;
            }
        }

        return null;
    }

    private IReadOnlyList<Operation> PageContent(PdfDictionary page)
    {
        // A single stream goes through Parse and is cached; an array of streams is read as one
        // combined buffer, which is not cached.
        var contents = Resolve(page["Contents"]);
        if (contents is PdfStream single)
        {
            return Parse(single);
        }

        if (contents is not PdfArray array)
        {
            return Array.Empty<Operation>();
        }

        // The streams of one page are read as one, each ended by a newline.
        var combined = new MemoryStream();
        foreach (var item in array.Items)
        {
            if (Resolve(item) is PdfStream stream)
            {
                combined.Write(_file.Decoded(stream));
                // The newline keeps the last token of one stream from running into the first token
                // of the next.
                combined.WriteByte((byte)'\n');
            }
        }

        return new ContentStream(combined.ToArray()).Operations;
    }

    private IReadOnlyList<Operation> Parse(PdfStream stream)
    {
        if (_parsed.TryGetValue(stream, out var cached))
        {
            return cached;
        }

        // The cache means a form drawn many times is tokenized only once.
        var operations = new ContentStream(_file.Decoded(stream)).Operations;
        _parsed[stream] = operations;
        return operations;
    }

    /// <summary>
    /// Operators are walked in order while the current matrix and font are tracked. The save stack
    /// is local and both values are passed by value, so a nested form starts with its caller's
    /// matrix and font, and nothing it changes flows back.
    /// </summary>
    private void ReadContent(IReadOnlyList<Operation> operations, PdfDictionary? resources, ContentMatrix ctm,
        PdfDictionary? font, double unit, int depth)
    {
        if (resources != null)
        {
            _readResources.Add(resources);
        }

        var stack = new Stack<(ContentMatrix Ctm, PdfDictionary? Font)>();
        foreach (var operation in operations)
        {
            switch (operation.Name)
            {
                case "q":
                    stack.Push((ctm, font));
                    break;
                // A Q with nothing saved is ignored rather than emptying the state.
                case "Q" when stack.Count > 0:
                    (ctm, font) = stack.Pop();
                    break;
                case "cm":
                    // The new matrix is applied before the current one; on the identity, "2 0 0 3
                    // 0 0 cm" scales x by 2 and y by 3.
                    ctm = ContentMatrix.Of(operation).Then(ctm);
                    break;
                case "Tf":
                    // The font name is the operand before the size. A name that resolves to no
                    // dictionary selects MissingFont, so text under it is neither recorded nor
                    // counted as uncertain.
                    font = Resource(resources, "Font", operation.OperandFromEnd(1)?.Name) as PdfDictionary ?? MissingFont;
                    break;
                case "Tj" or "'":
                    // The string is the last operand for both Tj and '.
                    Shown(font, operation.OperandFromEnd(0)?.Bytes);
                    break;
                case "\"":
                    // " takes two spacing numbers first, so its string is also the last operand.
                    Shown(font, operation.OperandFromEnd(0)?.Bytes);
                    break;
                case "TJ":
                    // Numbers in the array carry no bytes, and Shown ignores them.
                    foreach (var value in operation.OperandFromEnd(0)?.Items ?? Array.Empty<Operand>())
                    {
                        Shown(font, value.Bytes);
                    }
                    break;
                case "Do":
                    Draw(resources, operation.OperandFromEnd(0)?.Name, ctm, font, unit, depth);
                    break;
            }
        }
    }

    /// <summary>Stands in for a font resource that is missing; text shown with it is not recorded.</summary>
    private static readonly PdfDictionary MissingFont = new();

    /// <summary>
    /// Null when the name is absent, the resources are missing, or the kind's subdictionary cannot
    /// be resolved.
    /// </summary>
    private PdfObject? Resource(PdfDictionary? resources, string kind, string? name)
    {
        if (name == null || Resolve(resources?[kind]) is not PdfDictionary subdict)
        {
            return null;
        }

        return Resolve(subdict[name]);
    }

    private void Shown(PdfDictionary? font, byte[]? bytes)
    {
        if (bytes == null)
        {
            return;
        }

        // Text with no Tf in effect cannot be tied to any font, which makes every recorded code
        // set possibly incomplete.
        if (font == null)
        {
            _textUncertain = true;
            return;
        }

        // MissingFont stands in for every resource that is not a dictionary, so one shared key would let
        // a page that never selected a font narrow a font some other page selects but never draws.
        if (font == MissingFont)
        {
            return;
        }

        if (!_fontCodes.TryGetValue(font, out var codes))
        {
            _fontCodes[font] = codes = new HashSet<int>();
        }

        // An odd trailing byte is not a two-byte code and joins nothing, matching the coding rule.
        for (var index = 0; index + 1 < bytes.Length; index += 2)
        {
            // For example, bytes 00 41 00 42 07 record codes 65 and 66, and the 07 is dropped.
            codes.Add((bytes[index] << 8) | bytes[index + 1]);
        }
    }

    private void Draw(PdfDictionary? resources, string? name, ContentMatrix ctm, PdfDictionary? font,
        double unit, int depth)
    {
        if (name == null || Resolve(resources?["XObject"]) is not PdfDictionary xobjects)
        {
            return;
        }

        // The entry is taken before resolving, because only a picture given by reference has a
        // number to record sizes under.
        var reference = xobjects[name] as PdfReference;
        if (Resolve(xobjects[name]) is not PdfStream stream)
        {
            return;
        }

        switch (NameOf(stream.Dictionary["Subtype"]))
        {
            case "Image":
                // A picture stored directly in the resources has no number, so no size is recorded
                // for it.
                if (reference == null)
                {
                    break;
                }

                // The drawn width is the length of the transformed unit x vector in points, times
                // UserUnit, over 72. A matrix of 144 0 0 72 gives 2 by 1 inch.
                var width = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B) * unit / 72;
                var height = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D) * unit / 72;
                if (!_pictureUses.TryGetValue(reference.Number, out var use))
                {
                    _pictureUses[reference.Number] = use = new PictureUse();
                }

                if (!double.IsFinite(width) || !double.IsFinite(height))
                {
                    // A draw the reader cannot place says nothing about how large the picture is
                    // allowed to be, so any later size check must declare itself.
                    use.Unknown = true;
                }

                // Across draws the largest placement wins, so the picture is kept large enough for
                // its biggest use.
                use.Width = Math.Max(use.Width, width);
                use.Height = Math.Max(use.Height, height);
                break;
            case "Form":
                // Forms nested 32 deep, or already open higher up, are not read again.
                if (depth >= 32 || _formsOpen.Contains(stream))
                {
                    break;
                }

                // A form without its own resources draws through its parent's. The file-wide count
                // stops forms that draw each other over and over.
                if (++_formsDrawn > MaximumFormsDrawn)
                {
                    _readingStopped = true;
                    break;
                }

                // The font in effect is carried into the form along with the matrix.
                var own = Resolve(stream.Dictionary["Resources"]) as PdfDictionary ?? resources;
                _formsOpen.Add(stream);
                try
                {
                    // The form's own matrix is applied first, then the caller's.
                    ReadContent(Parse(stream), own, Matrix(stream.Dictionary["Matrix"]).Then(ctm), font, unit, depth + 1);
                }
                finally
                {
                    _formsOpen.Remove(stream);
                }
                break;
        }
    }

    private ContentMatrix Matrix(PdfObject? value)
    {
        if (Resolve(value) is not PdfArray array || array.Count != 6)
        {
            // Anything other than six entries yields the identity, and an entry that is not a
            // number reads as 0.
            return ContentMatrix.Identity;
        }

        double At(int i) => (Resolve(array[i]) as PdfNumber)?.Value ?? 0;
        return new ContentMatrix(At(0), At(1), At(2), At(3), At(4), At(5));
    }

    /// <summary>
    /// Reads the normal, rollover and down appearances of an annotation. An appearance is either one
    /// form or a dictionary of forms keyed by state, and every state is read.
    /// </summary>
    private void ReadAppearances(PdfDictionary annotation, double unit)
    {
        if (Resolve(annotation["AP"]) is not PdfDictionary appearance)
        {
            return;
        }

        // Without a usable rectangle the form's own matrix is used unchanged.
        var rect = Resolve(annotation["Rect"]) as PdfArray;
        foreach (var role in new[] { "N", "R", "D" })
        {
            switch (Resolve(appearance[role]))
            {
                case PdfStream form:
                    ReadAppearance(form, rect, unit);
                    break;
                case PdfDictionary states:
                    foreach (var (_, state) in states.Entries)
                    {
                        if (Resolve(state) is PdfStream stateForm)
                        {
                            ReadAppearance(stateForm, rect, unit);
                        }
                    }
                    break;
            }
        }
    }

    private void ReadAppearance(PdfStream form, PdfArray? rect, double unit)
    {
        var matrix = Matrix(form.Dictionary["Matrix"]);
        var drawn = matrix;

        // The form's box, transformed by its matrix, is fitted onto the annotation's rectangle.
        if (Box(Resolve(form.Dictionary["BBox"]) as PdfArray) is { } box && Box(rect) is { } target)
        {
            // The four corners of the box are pushed through the form's matrix, and their bounding
            // box is what gets fitted.
            var corners = new[] { (box.Item1, box.Item2), (box.Item3, box.Item2), (box.Item1, box.Item4), (box.Item3, box.Item4) }
                .Select(c => (matrix.A * c.Item1 + matrix.C * c.Item2 + matrix.E,
                              matrix.B * c.Item1 + matrix.D * c.Item2 + matrix.F))
                .ToArray();
            var (minX, maxX) = (corners.Min(c => c.Item1), corners.Max(c => c.Item1));
            var (minY, maxY) = (corners.Min(c => c.Item2), corners.Max(c => c.Item2));
            // A box that collapses to a line or a point skips the fitting, which avoids division
            // by zero.
            if (maxX - minX > 1e-6 && maxY - minY > 1e-6)
            {
                // For example, a BBox of 0 0 100 50 with the identity matrix and a Rect of 10 10
                // 210 110 gives scales of 2 and 2 and a shift of 10, 10.
                var (sx, sy) = ((target.Item3 - target.Item1) / (maxX - minX), (target.Item4 - target.Item2) / (maxY - minY));
                drawn = matrix.Then(new ContentMatrix(sx, 0, 0, sy, target.Item1 - minX * sx, target.Item2 - minY * sy));
            }
        }

        // A form already being read further up is not read again.
        if (_formsOpen.Contains(form))
        {
            // The fitted matrix is computed even when the form is skipped here, but it is then not
            // used.
            return;
        }

        _formsOpen.Add(form);
        try
        {
            // An appearance starts at depth 1 with no font selected and only its own resources;
            // there is no parent to inherit from.
            ReadContent(Parse(form), Resolve(form.Dictionary["Resources"]) as PdfDictionary,
                drawn, null, unit, 1);
        }
        finally
        {
            _formsOpen.Remove(form);
        }
    }

    private (double, double, double, double)? Box(PdfArray? array)
    {
        // Null unless there are exactly four entries. Non-numbers read as 0, and the corners are
        // reordered so the first pair is the minimum.
        if (array == null || array.Count != 4)
        {
            return null;
        }

        double At(int i) => (Resolve(array[i]) as PdfNumber)?.Value ?? 0;
        var (x0, y0, x1, y1) = (At(0), At(1), At(2), At(3));
        return (Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1));
    }

    /// <summary>
    /// Marks every picture a set of resources can draw as drawn at an unknown size, and its fonts as used
    /// in an unknown way, following the resources of the forms it holds.
    /// </summary>
    private void MarkUnknown(PdfDictionary resources, int depth)
    {
        // Nesting stops at 16 levels of form resources.
        if (depth > 16)
        {
            return;
        }

        if (Resolve(resources["Font"]) is PdfDictionary fonts)
        {
            foreach (var (_, value) in fonts.Entries)
            {
                if (Resolve(value) is PdfDictionary font)
                {
                    _unknownFonts.Add(font);
                }
            }
        }

        if (Resolve(resources["XObject"]) is not PdfDictionary xobjects)
        {
            return;
        }

        foreach (var (_, value) in xobjects.Entries)
        {
            if (Resolve(value) is not PdfStream stream)
            {
                continue;
            }

            // Pictures stored directly have no number to mark, so they are skipped.
            if (NameOf(stream.Dictionary["Subtype"]) == "Image" && value is PdfReference reference)
            {
                if (!_pictureUses.TryGetValue(reference.Number, out var use))
                {
                    _pictureUses[reference.Number] = use = new PictureUse();
                }

                use.Unknown = true;
            }
            else if (NameOf(stream.Dictionary["Subtype"]) == "Form" &&
                     Resolve(stream.Dictionary["Resources"]) is PdfDictionary own && own != resources)
            {
                // The check against the same dictionary stops only immediate self-reference;
                // longer cycles end at the depth limit.
                MarkUnknown(own, depth + 1);
            }
        }
    }

    // ----------------------------------------------------------- images and their masks

    /// <summary>
    /// Counts how many pictures use each mask, then rewrites every picture that is not itself a mask.
    /// A picture whose data turns out to be damaged is left as it is.
    /// </summary>
    private void ReducePictures()
    {
        // Counts how many pictures name each object number as SMask or Mask.
        var masks = new Dictionary<int, int>();
        foreach (var (_, value) in _objects)
        {
            if (value is not PdfStream stream || NameOf(stream.Dictionary["Subtype"]) != "Image")
            {
                continue;
            }

            foreach (var key in new[] { "SMask", "Mask" })
            {
                if (stream.Dictionary[key] is PdfReference reference)
                {
                    masks[reference.Number] = masks.GetValueOrDefault(reference.Number) + 1;
                }
            }
        }

        foreach (var (number, value) in _objects.ToList())
        {
            // A mask is never rewritten on its own; a soft mask changes only alongside the picture
            // that uses it.
            if (value is not PdfStream stream || NameOf(stream.Dictionary["Subtype"]) != "Image" || masks.ContainsKey(number))
            {
                continue;
            }

            _cancel.ThrowIfCancellationRequested();
            try
            {
                // An ArgumentException, IndexOutOfRangeException, OverflowException or
                // InvalidDataException while decoding, resampling or encoding leaves the picture
                // as it was; any other exception propagates.
                if (ReducePicture(number, stream, masks))
                {
                    PicturesReduced++;
                }
            }
            catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException or OverflowException or InvalidDataException)
            {
            }
        }
    }

    private bool ReducePicture(int number, PdfStream stream, Dictionary<int, int> masks)
    {
        var dictionary = stream.Dictionary;
        // Stencil masks are one-bit data and are left alone.
        if (Resolve(dictionary["ImageMask"]) is PdfBoolean mask && mask.Value)
        {
            return false;
        }

        if ((Resolve(dictionary["BitsPerComponent"]) as PdfNumber)?.Int != 8)
        {
            return false;
        }

        var width = (Resolve(dictionary["Width"]) as PdfNumber)?.Int ?? 0;
        var height = (Resolve(dictionary["Height"]) as PdfNumber)?.Int ?? 0;
        // The product is formed as a long, so huge declared sizes cannot overflow int before the
        // caps are checked.
        if (width <= 0 || height <= 0 || (long)width * height < SmallestPicture ||
            (long)width * height > LargestPicture)
        {
            return false;
        }

        // Only gray and RGB spaces, with a known component count, are handled.
        if (Components(dictionary["ColorSpace"]) is not { } components)
        {
            return false;
        }

        // An inverted or remapped Decode would change what the pixels mean once re-encoded.
        if (!IsPlainDecode(dictionary["Decode"], components))
        {
            return false;
        }

        // A colour-key mask and a soft mask with a matte both depend on the exact pixels.
        if (Resolve(dictionary["Mask"]) is PdfArray)
        {
            // Same reason as the comment above: a colour-key mask is compared against exact pixel
            // values.
            return false;
        }

        if (Resolve(dictionary["SMask"]) is PdfStream softMask && softMask.Dictionary.ContainsKey("Matte"))
        {
            return false;
        }

        var filters = StreamFilters.Filters(dictionary, Resolve);
        // The position of the first image-codec link in the chain, or -1 when there is none.
        var at = filters.FindIndex(f => StreamFilters.MediaFilters.Contains(f.Name));
        RasterImage raster;
        bool wasJpeg;
        if (at < 0)
        {
            // Every link can be undone, so the pixels are read directly.
            if (FullyDecoded(stream) is not { } decoded || decoded.Length < (long)width * height * components)
            {
                // Data shorter than width × height × components is not a full picture, so it is
                // left alone.
                return false;
            }

            raster = new RasterImage(width, height, components, decoded);
            wasJpeg = false;
        }
        else
        {
            // Only a DCT link without parameters at the end of the chain is decoded, and only when its
            // frame agrees with the picture's dictionary.
            var (filter, parms) = filters[^1];
            // Only the last link may be DCT; any other media filter, a DCT link with parameters,
            // or no codec at all leaves the picture.
            if (at != filters.Count - 1 || filter is not ("DCTDecode" or "DCT") || parms is { Count: > 0 } || _codec == null)
            {
                return false;
            }

            var jpeg = StreamFilters.Decode(stream, Resolve);
            // The JPEG frame's width, height and components must all match the dictionary, and so
            // must the decoded image.
            if (Raster.JpegFrame(jpeg) is not { } frame || frame.Item1 != width || frame.Item2 != height ||
                frame.Item3 != components || _codec.DecodeJpeg(jpeg, components) is not { } image ||
                image.Width != width || image.Height != height)
            {
                return false;
            }

            raster = image;
            wasJpeg = true;
        }

        var targetWidth = width;
        var targetHeight = height;
        if (_pictureUses.TryGetValue(number, out var use) && !use.Unknown && use.Width > 0 && use.Height > 0)
        {
            // The target is the drawn size in inches times Resolution, at least 8 pixels per side.
            // A picture drawn 2 by 1 inch at 150 gives 300 by 150. If DownsampleAbove is 1.5, a
            // 1,000 by 400 picture is reduced to 300 by 150, while one of 400 by 200 stays.
            var widest = Math.Max((int)Math.Ceiling(use.Width * _settings.Resolution), 8);
            var tallest = Math.Max((int)Math.Ceiling(use.Height * _settings.Resolution), 8);
            if (width > widest * _settings.DownsampleAbove || height > tallest * _settings.DownsampleAbove)
            {
                // Each side is capped on its own, and never enlarged.
                targetWidth = Math.Min(width, widest);
                targetHeight = Math.Min(height, tallest);
            }
        }

        // Set only when the picture is actually smaller.
        var resampled = targetWidth != width || targetHeight != height;
        var softReference = dictionary["SMask"] as PdfReference;
        PdfStream? maskStream = null;
        // A soft mask of the same size must shrink with the picture, or the two would no longer
        // line up.
        if (resampled && softReference != null && Get(softReference.Number) is PdfStream soft)
        {
            var maskWidth = (Resolve(soft.Dictionary["Width"]) as PdfNumber)?.Int ?? 0;
            var maskHeight = (Resolve(soft.Dictionary["Height"]) as PdfNumber)?.Int ?? 0;
            if (maskWidth == width && maskHeight == height)
            {
                // A mask shared with another picture, or one that cannot be resampled, keeps the picture
                // at its own size.
                if (masks.GetValueOrDefault(softReference.Number) <= 1 &&
                    MaskResampled(soft, targetWidth, targetHeight) is { } resampledMask)
                {
                    // The mask is swapped in only when the picture itself is replaced below.
                    maskStream = resampledMask;
                }
                else
                {
                    targetWidth = width;
                    targetHeight = height;
                    resampled = false;
                }
            }
            else if (soft.Dictionary.ContainsKey("Matte"))
            {
                // A matte mask of a different size can no longer line up with a resampled picture,
                // so the picture keeps its own size.
                targetWidth = width;
                targetHeight = height;
                resampled = false;
            }
        }

        var candidate = resampled ? Raster.Resample(raster, targetWidth, targetHeight) : raster;
        // A result whose frame reports a different component count than the candidate is
        // discarded.
        var encoded = _codec?.EncodeJpeg(candidate, _settings.JpegQuality, _settings.FullChroma);
        if (encoded != null &&
            (Raster.JpegFrame(encoded) is not { } encodedFrame || encodedFrame.Item3 != candidate.Components))
        {
            encoded = null;
        }

        // A JPEG source that re-encodes as JPEG skips the deflate attempt; flate is tried whenever
        // JPEG output is missing.
        var flate = wasJpeg && encoded != null ? null : Deflate(Raster.PngPredicted(candidate));
        // JPEG wins only when smaller than flate times JpegShare; with flate at 100,000 bytes and
        // a share of 0.5, the JPEG must be under 50,000 bytes.
        var useJpeg = encoded != null && (flate == null || encoded.Length < flate.Length * _settings.JpegShare);
        var output = useJpeg ? encoded! : flate!;

        // A picture kept at its size has to save at least a tenth to be worth rewriting.
        if (output.Length >= stream.Data.Length * (resampled ? 1 : 0.9))
        {
            // A resampled picture only has to be smaller; one kept at its size must shrink below
            // 90 percent, so 100,000 bytes must become less than 90,000.
            return false;
        }

        var dictionaryCopy = dictionary.Copy();
        dictionaryCopy["Width"] = new PdfNumber(candidate.Width);
        dictionaryCopy["Height"] = new PdfNumber(candidate.Height);
        // DL gave the old decoded length, which no longer holds.
        dictionaryCopy["DL"] = null;
        if (useJpeg)
        {
            dictionaryCopy["Filter"] = new PdfName("DCTDecode");
            dictionaryCopy["DecodeParms"] = null;
        }
        else
        {
            dictionaryCopy["Filter"] = new PdfName("FlateDecode");
            // The flate data was written with PNG row predictors, so matching parameters are
            // required to decode it.
            dictionaryCopy["DecodeParms"] = PngParameters(candidate);
        }

        _objects[number] = new PdfStream(dictionaryCopy, output);
        _replaced.Add(number);
        if (maskStream != null && softReference != null)
        {
            // The resampled mask keeps its own number, so the picture's SMask reference still
            // finds it.
            _objects[softReference.Number] = maskStream;
            _replaced.Add(softReference.Number);
        }

        return true;
    }

    /// <summary>A soft mask resampled to the picture over it, or null when it cannot be carried over.</summary>
    private PdfStream? MaskResampled(PdfStream mask, int width, int height)
    {
        var dictionary = mask.Dictionary;
        var maskWidth = (Resolve(dictionary["Width"]) as PdfNumber)?.Int ?? 0;
        var maskHeight = (Resolve(dictionary["Height"]) as PdfNumber)?.Int ?? 0;
        // Only 8-bit gray masks with a plain Decode, whose data covers every pixel, are resampled;
        // a missing colour space counts as DeviceGray.
        if ((Resolve(dictionary["BitsPerComponent"]) as PdfNumber)?.Int != 8 ||
            Components(dictionary["ColorSpace"] ?? new PdfName("DeviceGray")) != 1 ||
            !IsPlainDecode(dictionary["Decode"], 1) || FullyDecoded(mask) is not { } decoded ||
            decoded.Length < (long)maskWidth * maskHeight)
        {
            return null;
        }

        var resampled = Raster.Resample(new RasterImage(maskWidth, maskHeight, 1, decoded), width, height);
        var copied = dictionary.Copy();
        copied["Width"] = new PdfNumber(resampled.Width);
        copied["Height"] = new PdfNumber(resampled.Height);
        copied["DL"] = null;
        copied["Filter"] = new PdfName("FlateDecode");
        copied["DecodeParms"] = PngParameters(resampled);
        return new PdfStream(copied, Deflate(Raster.PngPredicted(resampled)));
    }

    /// <summary>
    /// Predictor 15 lets each row name its own PNG filter; Colors, BitsPerComponent and Columns
    /// describe the rows Raster.PngPredicted wrote.
    /// </summary>
    private static PdfDictionary PngParameters(RasterImage image) => new()
    {
        ["Predictor"] = new PdfNumber(15),
        ["Colors"] = new PdfNumber(image.Components),
        ["BitsPerComponent"] = new PdfNumber(8),
        ["Columns"] = new PdfNumber(image.Width),
    };

    /// <summary>
    /// The component count for gray and RGB spaces; indexed, CMYK and any other space give null.
    /// </summary>
    private int? Components(PdfObject? value)
    {
        switch (Resolve(value))
        {
            case PdfName name:
                return name.Value switch
                {
                    "DeviceGray" or "G" => 1,
                    "DeviceRGB" or "RGB" => 3,
                    _ => null,
                };
            case PdfArray { Count: >= 1 } array:
                switch (NameOf(Resolve(array[0])))
                {
                    case "CalGray":
                        return 1;
                    case "CalRGB":
                        return 3;
                    // N gives the profile's channel count; 4 (CMYK) or any other value yields
                    // null.
                    case "ICCBased" when array.Count >= 2 &&
                        Resolve(array[1]) is PdfStream profile &&
                        Resolve(profile.Dictionary["N"]) is PdfNumber count:
                        // Only gray and RGB profiles are taken.
                        return count.Int is 1 or 3 ? count.Int : null;
                    default:
                        return null;
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// True when there is no Decode array, or when it maps every component onto 0 to 1 unchanged.
    /// </summary>
    private bool IsPlainDecode(PdfObject? value, int components)
    {
        if (Resolve(value) is not PdfArray array)
        {
            // No entry at all counts as plain; an entry that is present but not an array does not.
            return value == null;
        }

        if (array.Count != components * 2)
        {
            return false;
        }

        for (var index = 0; index < array.Count; index++)
        {
            var number = (Resolve(array[index]) as PdfNumber)?.Value;
            // Every pair must be exactly 0 then 1: [0 1 0 1 0 1] passes for RGB, while an inverted
            // gray [1 0] fails.
            if (number != (index % 2 == 0 ? 0.0 : 1.0))
            {
                return false;
            }
        }

        return true;
    }
}
