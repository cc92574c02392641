using System.Text;
using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Reduce;

/// <summary>
/// Writes the objects that survive into a new, compact file: one ASCII header, the objects back to
/// back in numbered order, then a cross-reference stream that also carries the trailer. Nothing of
/// the original file is kept except the objects themselves, so everything not reachable from the
/// catalog, and every piece of damage a producer left behind, is gone.
/// </summary>
internal sealed class CompactWriter(PdfFile file, SortedDictionary<int, PdfObject?> objects, int? encryptNumber)
{
    /// <summary>
    /// Output order: header, every object kept outside an object stream, the object streams, then
    /// the cross-reference stream. Offsets are taken from the output position while writing, so
    /// this order fixes them.
    /// </summary>
    public byte[] Write()
    {
        var output = new MemoryStream();

        // Cross-reference and object streams need at least PDF 1.5, so the header never declares
        // less.
        var version = Version();
        PdfSerializer.Header(output, version);

        var entries = new SortedDictionary<int, (int Type, long Offset, int Generation)>();
        (MemoryStream output, SortedDictionary<int, (int Type, long Offset, int Generation)> entries) state = (output, entries);

        // Objects that may live in an object stream are stored there, compressed. Streams, signature
        // dictionaries, the encryption dictionary and objects with a generation of their own stay
        // outside, and an encrypted file keeps every object on its own.
        var streamed = file.Security is null
            ? objects.Where(pair => pair.Value is not PdfStream and not null && pair.Key != encryptNumber && Generation(pair.Key) == 0 && !IsSignature(pair.Value)).Select(pair => pair.Key).ToList()
            : new List<int>();

        // Null values are never written and have no entry, so the trailer lists them as free.
        foreach(var entry in objects.Where(pair => pair.Value is not null && streamed.IndexOf(pair.Key) < 0))
        {
            // Signatures are written as they stand in the file, the encryption dictionary is never encrypted.
            var generation = Generation(entry.Key);
            // Priority: the encryption dictionary as parsed, then a signature in its raw form,
            // then the encrypted copy of the parsed value. If the raw read fails, a signature
            // falls back to the encrypted copy.
            var value = entry.Key == encryptNumber ? entry.Value!
                : IsSignature(entry.Value!) && Raw(entry.Key) is { } raw ? raw
                : Encrypted(entry.Value, entry.Key, generation)!;
            WriteObject(entry.Key, generation, value, ref state);
        }

        // Object streams are numbered after the highest object and the encryption dictionary, so
        // they collide with neither. For example, objects up to 40 with encryption at 41 put the
        // first object stream at 42.
        var streamNumber = Math.Max(objects.Count == 0 ? 0 : objects.Keys.Max(), encryptNumber ?? 0) + 1;
        for(var index = 0; index < streamed.Count; index += PerObjectStream)
        {
            var numbers = streamed.Skip(index).Take(PerObjectStream).ToList();
            var header = new StringBuilder();
            var group = new MemoryStream();
            for(var position = 0; position < numbers.Count; position++)
            {
                // The header holds pairs of object number and offset, with offsets counted from
                // the first object after the header, for example "5 0 6 37 ".
                header.Append($"{numbers[position]} {group.Position} ");
                // A type 2 entry holds the object stream's number in the offset field and the
                // index within the stream in the generation field.
                entries[numbers[position]] = (2, streamNumber, position);
                PdfSerializer.Write(group, objects[numbers[position]]!);
                // The newline keeps the tokens of adjacent objects from running together.
                PdfSerializer.Ascii(group, "\n");
            }

            var offsets = Encoding.ASCII.GetBytes(header.ToString());
            var content = new MemoryStream();
            content.Write(offsets);
            group.WriteTo(content);

            var packed = ReductionJob.Deflate(content.ToArray());
            var dictionary = new PdfDictionary();
            dictionary["Type"] = new PdfName("ObjStm");
            dictionary["N"] = new PdfNumber(numbers.Count);
            // /First is the byte length of the offset header, which is where the first object
            // starts.
            dictionary["First"] = new PdfNumber(offsets.Length);
            dictionary["Filter"] = new PdfName("FlateDecode");

            // Object streams are only built for unencrypted files, so this one is written without
            // encryption.
            WriteObject(streamNumber, 0, new PdfStream(dictionary, packed), ref state);
            streamNumber++;
        }

        return Trailer(output, entries);
    }

    private string Version()
    {
        // The header is looked for at HeaderOffset, so bytes before it are skipped.
        var start = file.Data.Span[file.HeaderOffset..];
        if(start.Length >= 8 && start[..5].SequenceEqual("%PDF-"u8) && start[5] is >= (byte)'1' and <= (byte)'9'
            && start[6] == (byte)'.' && start[7] is >= (byte)'0' and <= (byte)'9')
        {
            var declared = System.Text.Encoding.ASCII.GetString(start[5..8]);
            // This is an ordinal compare of "d.d" strings, so "1.4" becomes "1.5" and "2.0" is
            // kept. An unreadable header gives "1.7".
            return string.CompareOrdinal(declared, "1.5") < 0 ? "1.5" : declared;
        }

        return "1.7";
    }

    /// <summary>
    /// The generation an object has in the original file; objects not stored there on their own get 0.
    /// </summary>
    private int Generation(int number)
        => file.Entries.TryGetValue(number, out var entry) && entry.Kind == PdfFile.EntryKind.InFile ? entry.Generation : 0;

    private static bool IsSignature(PdfObject value)
        => value is PdfDictionary dictionary && ((dictionary["Type"] as PdfName)?.Value is "Sig" or "DocTimeStamp");

    /// <summary>
    /// The undecoded value of an object, read straight from the file as it stands. Signature
    /// dictionaries are kept in this form: parsing them into the object graph and writing them back
    /// could not reproduce the hexadecimal strings digit for digit, and the signatures would break.
    /// </summary>
    private PdfObject? Raw(int number)
    {
        if(!file.Entries.TryGetValue(number, out var entry) || entry.Kind != PdfFile.EntryKind.InFile)
            return null;

        try
        {
            // Entry offsets are relative to the header, so HeaderOffset is added. An indirect
            // /Length is resolved through the file.
            var parser = new PdfParser(file.Data, (int)(entry.Offset + file.HeaderOffset))
            {
                ResolveLength = reference => file.Get(reference)
            };
            // The object header must name the same number; otherwise the entry points at another
            // object and null is returned.
            return parser.ReadObjectHeader(out var declared, out _) && declared == number ? parser.Read() : null;
        }
        catch(FormatException)
        {
            // On malformed data the caller falls back to the parsed, encrypted value.
            return null;
        }
    }

    /// <summary>
    /// Returns new containers, because strings and streams are encrypted with the key of the object
    /// number and generation they are written under.
    /// </summary>
    private PdfObject? Encrypted(PdfObject? value, int number, int generation)
    {
        var security = file.Security;
        if(security is null)
            return value;

        switch(value)
        {
            case PdfString text:
                return new PdfString(security.EncryptString(text.Bytes, number, generation), text.IsHex);
            case PdfArray array:
                return new PdfArray(array.Items.Select(item => Encrypted(item, number, generation)));
            case PdfDictionary dictionary:
            {
                // A signature keeps the bytes it was made over, so its /Contents is never encrypted again.
                var signature = IsSignature(dictionary);
                var result = new PdfDictionary();
                foreach(var (key, item) in dictionary.Entries)
                    result[key] = signature && key == "Contents" ? item : Encrypted(item, number, generation);
                return result;
            }
            case PdfStream stream:
                // The cast holds because encrypting a dictionary always yields a dictionary. The
                // stream data is encrypted as stored, still filtered.
                return new PdfStream((PdfDictionary)Encrypted(stream.Dictionary, number, generation)!, security.EncryptStream(stream.Data, number, generation));
            default:
                return value;
        }
    }

    private static void WriteObject(int number, int generation, PdfObject value, ref (MemoryStream output, SortedDictionary<int, (int Type, long Offset, int Generation)> entries) state)
    {
        // The offset is taken before "N G obj", which is where the cross-reference entry must
        // point.
        state.entries[number] = (1, state.output.Position, generation);
        PdfSerializer.Ascii(state.output, $"{number} {generation} obj\n");
        PdfSerializer.Write(state.output, value);
        PdfSerializer.Ascii(state.output, "\nendobj\n");
    }

    private byte[] Trailer(MemoryStream output, SortedDictionary<int, (int Type, long Offset, int Generation)> entries)
    {
        // One past the highest number in use, which becomes the cross-reference stream's own
        // number.
        var size = entries.Count == 0 ? 1 : entries.Keys.Max() + 1;

        // The cross-reference stream is itself an object and indexes its own position as well.
        var position = output.Position;
        entries[size] = (1, position, 0);

        var cross = new PdfDictionary();
        cross["Type"] = new PdfName("XRef");
        // /Size and /Index cover numbers 0 through size inclusive.
        cross["Size"] = new PdfNumber(size + 1);
        PdfObject old(PdfName name) => file.Trailer[name.Value] ?? PdfNull.Value;
        // Offsets below 2^24 (16 MiB) fit in three bytes; larger files get a four-byte offset. The
        // third field takes two bytes, so every generation up to the free head's 65535 fits.
        var widths = entries.Values.Max(entry => entry.Offset) < 1 << 24 ? (1, 3, 2) : (1, 4, 2);
        cross["W"] = new PdfArray([new PdfNumber(widths.Item1), new PdfNumber(widths.Item2), new PdfNumber(widths.Item3)]);
        cross["Index"] = new PdfArray([new PdfNumber(0), new PdfNumber(size + 1)]);
        // /Root is copied from the original trailer, or null when it is missing.
        cross["Root"] = old(PdfName.Root);
        if(file.Trailer[PdfName.Info.Value] is { } info)
            cross["Info"] = info;
        if(file.Trailer[PdfName.ID.Value] is { } id)
            cross["ID"] = id;
        if(encryptNumber.HasValue)
            cross["Encrypt"] = new PdfReference(encryptNumber.Value, 0);

        var data = new MemoryStream();

        // Writes big-endian in exactly bytes bytes; higher bits beyond that width are dropped.
        void write(int value, int bytes)
        {
            for(var shift = (bytes - 1) * 8; shift >= 0; shift -= 8)
                data.WriteByte((byte)(value >> shift));
        }

        // Every number from 0 to size gets an entry. Gaps are free entries, and object 0 is
        // written with 65535 as its generation.
        for(var number = 0; number <= size; number++)
        {
            if(entries.TryGetValue(number, out var entry))
            {
                write(entry.Type, widths.Item1);
                write((int)entry.Offset, widths.Item2);
                write(entry.Generation, widths.Item3);
            }
            else
            {
                write(0, widths.Item1);
                write(0, widths.Item2);
                write(number == 0 ? 65535 : 0, widths.Item3);
            }
        }

        var packed = ReductionJob.Deflate(data.ToArray());
        cross["Filter"] = new PdfName("FlateDecode");

        PdfSerializer.Ascii(output, $"{size} 0 obj\n");
        PdfSerializer.Write(output, new PdfStream(cross, packed));
        // startxref points at the cross-reference stream object itself.
        PdfSerializer.Ascii(output, $"\nendobj\nstartxref\n{position}\n%%EOF");
        return output.ToArray();
    }

    private const int PerObjectStream = 100;
}
