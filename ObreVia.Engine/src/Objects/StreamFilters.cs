/*
 * Decodes PDF stream data through its declared filter chain and exposes each codec on its own.
 * Filters pairs each filter name with its parameter dictionary, and Decode runs the byte-level
 * filters in order, stopping at the first image codec and returning it and all that follow as
 * still to apply. Flate and LZW output then goes through Predict to undo row predictors. Most
 * decoders tolerate damaged input by returning what they decoded so far, and Inflate falls back
 * from zlib to raw deflate.
 */
using System.IO.Compression;

namespace ObreVia.Engine.Objects;

public static class StreamFilters
{
    /// <summary>
    /// Accepts both the full keys and their short forms F and DP; a single name takes a lone
    /// dictionary or the first array element, and array filters pair with parameters by position,
    /// so a skipped non-name entry keeps later pairs aligned.
    /// </summary>
    public static List<(string Name, PdfDictionary? DecodeParms)> Filters(
        PdfDictionary dictionary, Func<PdfObject?, PdfObject?> resolve)
    {
        var list = new List<(string, PdfDictionary?)>();
        var filter = resolve(dictionary["Filter"] ?? dictionary["F"]);
        var parms = resolve(dictionary["DecodeParms"] ?? dictionary["DP"]);
        if (filter is PdfName single)
            list.Add((single.Value, resolve(parms is PdfArray a && a.Count > 0 ? a[0] : parms) as PdfDictionary));
        else if (filter is PdfArray array)
        {
            for (var i = 0; i < array.Count; i++)
                if (resolve(array[i]) is PdfName name)
                    list.Add((name.Value, (parms is PdfArray pa && i < pa.Count ? resolve(pa[i]) : null) as PdfDictionary));
        }
        return list;
    }

    /// <summary>
    /// Filters whose output is left encoded for the image code to handle.
    /// </summary>
    public static readonly HashSet<string> MediaFilters = new(
        ["DCTDecode", "DCT", "JPXDecode", "CCITTFaxDecode", "CCF", "JBIG2Decode"]);

    /// <summary>
    /// Example: with filters FlateDecode then DCTDecode, the data is inflated and media holds
    /// DCTDecode with its parameters; an unknown filter name passes the data through unchanged.
    /// </summary>
    public static byte[] Decode(PdfStream stream, Func<PdfObject?, PdfObject?> resolve,
        out List<(string Name, PdfDictionary? DecodeParms)> media)
    {
        var data = stream.Data;
        var filters = Filters(stream.Dictionary, resolve);
        media = [];
        for (var i = 0; i < filters.Count; i++)
        {
            var (name, parms) = filters[i];
            if (MediaFilters.Contains(name))
            {
                media = filters.GetRange(i, filters.Count - i);
                break;
            }
            data = name switch
            {
                "FlateDecode" or "Fl" => Predict(Inflate(data), parms),
                "LZWDecode" or "LZW" => Predict(Lzw(data, parms), parms),
                "ASCIIHexDecode" or "AHx" => AsciiHex(data),
                "ASCII85Decode" or "A85" => Ascii85(data),
                "RunLengthDecode" or "RL" => RunLength(data),
                _ => data,
            };
        }
        return data;
    }

    public static byte[] Decode(PdfStream stream, Func<PdfObject?, PdfObject?> resolve)
        => Decode(stream, resolve, out _);

    /// <summary>
    /// An empty input returns at once, since neither stream could read it.
    /// </summary>
    public static byte[] Inflate(byte[] data)
    {
        if (data.Length == 0) return [];
        using var output = new MemoryStream();
        try
        {
            using (var input = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }
        catch (InvalidDataException)
        {
            // A damaged stream still returns what was inflated before the error.
            if (output.Length > 0)
                return output.ToArray();
        }
        // Output is cleared so the fallback writes from the start.
        output.SetLength(0);
        // Raw-Deflate fallback
        try
        {
            // A first byte with low nibble 8 marks a zlib header, whose two bytes are skipped
            // before raw deflate.
            var skip = data.Length > 2 && (data[0] & 0x0F) == 8 ? 2 : 0;
            using var raw = new DeflateStream(new MemoryStream(data, skip, data.Length - skip), CompressionMode.Decompress);
            var buffer = new byte[16384];
            int read;
            // Reading in chunks keeps every byte inflated before an error, which a single CopyTo
            // would lose.
            while ((read = ReadSafely(raw, buffer)) > 0)
                output.Write(buffer, 0, read);
        }
        catch (InvalidDataException) { }
        return output.ToArray();
    }

    /// <summary>
    /// A corrupt block ends the read loop as if the stream had ended.
    /// </summary>
    private static int ReadSafely(Stream stream, byte[] buffer)
    {
        try { return stream.Read(buffer, 0, buffer.Length); }
        catch (InvalidDataException) { return 0; }
    }

    public static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // Disposing the zlib stream writes the final block and checksum, so the output is read
        // only after this using ends; leaveOpen keeps it readable.
        using (var z = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data);
        return output.ToArray();
    }

    /// <summary>PNG/TIFF predictor</summary>
    public static byte[] Predict(byte[] data, PdfDictionary? parameters)
    {
        // Predictor 1 or less returns the data as is, 2 takes the TIFF path, and any other value
        // takes the PNG path.
        var predictor = (parameters?["Predictor"] as PdfNumber)?.Int ?? 1;
        if (predictor < 2) return data;
        var colors = Math.Max((parameters?["Colors"] as PdfNumber)?.Int ?? 1, 1);
        var bits = Math.Max((parameters?["BitsPerComponent"] as PdfNumber)?.Int ?? 8, 1);
        var columns = Math.Max((parameters?["Columns"] as PdfNumber)?.Int ?? 1, 1);
        // Bytes per whole pixel, at least 1, and bytes per row rounded up: 100 columns of one
        // 1-bit colour give a 13-byte row.
        var bpp = Math.Max(colors * bits / 8, 1);
        var rowLen = (colors * bits * columns + 7) / 8;
        if (predictor == 2) // TIFF
        {
            var result = (byte[])data.Clone();
            // Only 8-bit samples are undone; other depths return an unchanged copy, and a trailing
            // partial row is left untouched.
            if (bits == 8)
                for (var row = 0; row + rowLen <= result.Length; row += rowLen)
                    for (var i = bpp; i < rowLen; i++)
                        result[row + i] += result[row + i - bpp];
            return result;
        }
        // PNG
        using var output = new MemoryStream();
        var previous = new byte[rowLen];
        var current = new byte[rowLen];
        var position = 0;
        // Each PNG row is a filter byte plus rowLen bytes; a short last row is zero-padded and
        // still written at full length, and the first row sees an all-zero previous row.
        while (position < data.Length)
        {
            var filter = data[position++];
            var count = Math.Min(rowLen, data.Length - position);
            Array.Clear(current);
            Array.Copy(data, position, current, 0, count);
            position += count;
            for (var i = 0; i < rowLen; i++)
            {
                // Bytes before the first full pixel have no left neighbour and use 0; earlier
                // bytes of current are already decoded since i rises.
                var left = i >= bpp ? current[i - bpp] : 0;
                var up = previous[i];
                var upLeft = i >= bpp ? previous[i - bpp] : 0;
                current[i] = filter switch
                {
                    1 => (byte)(current[i] + left),
                    2 => (byte)(current[i] + up),
                    3 => (byte)(current[i] + (left + up) / 2),
                    4 => (byte)(current[i] + Paeth(left, up, upLeft)),
                    _ => current[i],
                };
            }
            // Swapping buffers makes the decoded row the reference for the next one without
            // copying.
            output.Write(current, 0, rowLen);
            (previous, current) = (current, previous);
        }
        return output.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        // Ties go to left, then up: a 10, b 20, c 15 gives p 15 and distances 5, 5, 0, so c wins.
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Decoding stops at '&gt;', skips non-hex bytes, and pads an odd last digit with zero, so
    /// "A&gt;" gives 0xA0.
    /// </summary>
    public static byte[] AsciiHex(byte[] data)
    {
        var result = new List<byte>();
        int? high = null;
        foreach (var b in data)
        {
            if (b == '>') break;
            var v = PdfParser.Hex(b);
            if (v < 0) continue;
            if (high is null) { high = v; }
            else { result.Add((byte)((high.Value << 4) | v)); high = null; }
        }
        if (high is not null) result.Add((byte)(high.Value << 4));
        return result.ToArray();
    }

    /// <summary>
    /// Stops at '~', skips whitespace, expands 'z' to four zero bytes only at a group boundary, and
    /// ignores bytes outside '!' through 'u'.
    /// </summary>
    public static byte[] Ascii85(byte[] data)
    {
        var result = new List<byte>();
        uint tuple = 0;
        var count = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            if (b == '~') break;
            if (PdfParser.IsWhitespace(b)) continue;
            if (b == 'z' && count == 0)
            {
                result.AddRange([0, 0, 0, 0]);
                continue;
            }
            if (b is < 33 or > 117) continue;
            tuple = tuple * 85 + (uint)(b - 33);
            // Five base-85 digits form one 32-bit value written as four big-endian bytes.
            if (++count == 5)
            {
                result.Add((byte)(tuple >> 24));
                result.Add((byte)(tuple >> 16));
                result.Add((byte)(tuple >> 8));
                result.Add((byte)tuple);
                tuple = 0;
                count = 0;
            }
        }
        // A partial group of n digits is padded with the top digit 84 and yields n - 1 bytes; a
        // single leftover digit yields nothing.
        if (count > 1)
        {
            for (var i = count; i < 5; i++) tuple = tuple * 85 + 84;
            for (var i = 0; i < count - 1; i++) result.Add((byte)(tuple >> (24 - 8 * i)));
        }
        return result.ToArray();
    }

    /// <summary>
    /// A length byte under 128 copies that many plus one literal bytes, 128 ends the data, and
    /// higher values repeat the next byte 257 minus length times, so 254 gives three copies.
    /// </summary>
    public static byte[] RunLength(byte[] data)
    {
        var result = new List<byte>();
        var i = 0;
        while (i < data.Length)
        {
            var length = data[i++];
            if (length == 128) break;
            if (length < 128)
            {
                // A literal run cut short by the end of the data copies only the bytes present.
                var count = Math.Min(length + 1, data.Length - i);
                for (var j = 0; j < count; j++) result.Add(data[i + j]);
                i += count;
            }
            else if (i < data.Length)
            {
                for (var j = 0; j < 257 - length; j++) result.Add(data[i]);
                i++;
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Codes 256 (clear) and 257 (end) occupy two empty table slots, so new entries start at 258;
    /// codes widen from 9 to 12 bits, one code early when EarlyChange is 1.
    /// </summary>
    public static byte[] Lzw(byte[] data, PdfDictionary? parameters)
    {
        var early = (parameters?["EarlyChange"] as PdfNumber)?.Int ?? 1;
        var result = new List<byte>();
        var table = new List<byte[]>();
        void Reset()
        {
            table.Clear();
            for (var i = 0; i < 256; i++) table.Add([(byte)i]);
            table.Add([]);
            table.Add([]);
        }
        Reset();
        var bitsLength = 9;
        long buffer = 0;
        var bits = 0;
        byte[]? previous = null;
        foreach (var b in data)
        {
            // Bytes are added to the bit buffer as needed and codes are read from its high end.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= bitsLength)
            {
                var code = (int)((buffer >> (bits - bitsLength)) & ((1 << bitsLength) - 1));
                bits -= bitsLength;
                // A clear code resets the table and width, and the next code adds no entry because
                // there is no previous string.
                if (code == 256) { Reset(); bitsLength = 9; previous = null; continue; }
                if (code == 257) return result.ToArray();
                byte[] entry;
                if (code < table.Count) entry = table[code];
                else if (previous is not null) entry = [.. previous, previous[0]];
                else return result.ToArray();
                result.AddRange(entry);
                if (previous is not null) table.Add([.. previous, entry[0]]);
                previous = entry;
                // With EarlyChange 1 the width reaches 10 bits once the table holds 511 entries,
                // with 0 at 512, and never exceeds 12.
                if (table.Count + early >= 1 << bitsLength && bitsLength < 12) bitsLength++;
            }
        }
        // Data ending without code 257 returns everything decoded so far.
        return result.ToArray();
    }
}
