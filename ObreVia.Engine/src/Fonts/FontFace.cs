/*
 * Parses an in-memory TrueType font, or the first face of a collection, once in Load and keeps its
 * character-to-glyph map, per-glyph advances, a per-glyph drawn flag and line metrics in readonly
 * fields that every later query reads. Read finds the table directory, requires seven core tables,
 * derives advances and outline flags from hmtx, loca and glyf, then has ReadCmap pick a subtable
 * that ReadSubtable decodes. Glyph is the one lookup behind Covers, Width and Subset, so its
 * symbol-font fallback applies to all three. Bad offsets surface as exceptions that Load turns
 * into null.
 */
using System.Text;

namespace ObreVia.Engine.Fonts;

/// <summary>
/// Minimal TrueType reader: cmap, hmtx, line metrics, and a check whether each
/// glyph has a non-empty outline.
/// </summary>
public sealed class FontFace
{
    /// <summary>
    /// The untouched font bytes, which Subset passes to FontSubsetter.
    /// </summary>
    public byte[] Data { get; }

    /// <summary>Whether the font has drawable glyphs for every character of the text.</summary>
    public bool Covers(string text)
    {
        // Runes rather than chars, so a surrogate pair is checked as one code point.
        foreach (var rune in text.EnumerateRunes())
        {
            // These code points are skipped before any glyph lookup, so they never affect the
            // result.
            if (rune.Value is >= 10 and <= 13 or 133 or 8232 or 8233)
                continue;
            // Anything beyond U+FFFF fails, even when a format 12 subtable maps it.
            if (rune.Value > 0xFFFF)
                return false;
            var glyph = Glyph(rune.Value);
            // Whitespace needs no outline: it is covered when it maps itself or when the space
            // character maps, so an unmapped U+00A0 still passes if ' ' has a glyph.
            if (System.Text.Rune.IsWhiteSpace(rune))
            {
                if (glyph is not null || Glyph(' ') is not null)
                    continue;
                return false;
            }
            if (glyph is null)
                return false;
            // Ignorable runes need only a cmap entry; every other rune needs a glyph whose outline
            // has a non-empty box, and an id past the end of _shaped fails.
            if (!IsIgnorable(rune) && (glyph.Value >= _shaped.Length || !_shaped[glyph.Value]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Code points — variation selectors, format controls, filler characters — that
    /// a font may lack drawable glyphs for without failing the coverage check.
    /// </summary>
    public static bool IsIgnorable(System.Text.Rune rune)
    {
        var value = rune.Value;
        // True for any Format-category code point, or for one of the listed values and ranges.
        return System.Text.Rune.GetUnicodeCategory(rune)
                == System.Globalization.UnicodeCategory.Format
            || value is >= 0xFE00 and <= 0xFE0F or >= 0x17B4 and <= 0x17B5
                or >= 0x180B and <= 0x180F or 0x034F or 0x3164 or >= 0x115F and <= 0x1160 or 0xFFA0;
    }
    public double UnitsPerEm { get; }
    /// <summary>
    /// Code point to glyph id; the subtable readers never store glyph 0, so a hit always names a
    /// real glyph.
    /// </summary>
    private readonly Dictionary<int, ushort> _cmap;
    /// <summary>
    /// Advance width in font units, indexed by glyph id, with one entry per glyph counted in maxp.
    /// </summary>
    private readonly ushort[] _advances;
    /// <summary>
    /// Per glyph id, whether its glyf entry has a bounding box of non-zero width or height.
    /// </summary>
    private readonly bool[] _shaped;
    /// <summary>
    /// Ascender and descender stay in font units and are scaled per size on request.
    /// </summary>
    private readonly double _ascender;
    private readonly double _descender;
    /// <summary>
    /// Set when the chosen cmap subtable was Windows platform 3, encoding 0, which enables the
    /// 0xF000 fallback in Glyph.
    /// </summary>
    private readonly bool _symbol;

    private FontFace(byte[] data, double unitsPerEm, Dictionary<int, ushort> cmap, bool symbol,
        ushort[] advances, bool[] shaped, double ascender, double descender)
    {
        Data = data;
        UnitsPerEm = unitsPerEm;
        _cmap = cmap;
        _symbol = symbol;
        _advances = advances;
        _shaped = shaped;
        _ascender = ascender;
        _descender = descender;
    }

    /// <summary>Loads either a raw TrueType or the first face from a TTC.</summary>
    public static FontFace? Load(byte[] data)
    {
        // Reading past the array or a bad offset or length throws one of these, so an unreadable
        // font yields null rather than an exception.
        try { return Read(data); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        { return null; }
    }

    private static FontFace? Read(byte[] data)
    {
        // The offset table alone takes 12 bytes.
        if (data.Length <= 12)
            return null;
        var offset = 0;
        // For a collection, byte 12 holds the offset of the first face's directory; table offsets
        // stay relative to the file start, so only the directory moves.
        if (U32(data, 0) == 0x74746366) // 'ttcf'
            offset = (int)U32(data, 12);
        var version = U32(data, offset);
        var sfnt = version == 0x00010000 || version == 0x74727565 /*true*/;
        if (!sfnt) return null;

        var tables = new Dictionary<string, (int Offset, int Length)>();
        var numTables = U16(data, offset + 4);
        for (var i = 0; i < numTables; i++)
        {
            // Records are 16 bytes each after the 12-byte header; a truncated directory ends the
            // loop instead of throwing, and a repeated tag keeps the last record.
            var entry = offset + 12 + i * 16;
            if (entry + 16 > data.Length) break;
            var tag = Encoding.ASCII.GetString(data, entry, 4);
            tables[tag] = ((int)U32(data, entry + 8), (int)U32(data, entry + 12));
        }
        if (!tables.TryGetValue("head", out var head)
            || !tables.TryGetValue("hhea", out var hhea)
            || !tables.TryGetValue("hmtx", out var hmtx)
            || !tables.TryGetValue("maxp", out var maxp)
            || !tables.TryGetValue("cmap", out var cmap)
            || !tables.TryGetValue("loca", out var loca)
            || !tables.TryGetValue("glyf", out var glyf))
            return null;

        // Clamped to at least 1 so Width and LineMetrics never divide by zero.
        var unitsPerEm = Math.Max(U16(data, head.Offset + 18), 1);
        // Selects 16-bit (0) or 32-bit loca entries below.
        var indexFormat = S16(data, head.Offset + 50);
        var glyphCount = U16(data, maxp.Offset + 4);
        // A font with no glyph besides glyph 0 is rejected.
        if (glyphCount <= 1) return null;
        var longMetrics = Math.Max(U16(data, hhea.Offset + 34), 1);

        var advances = new ushort[glyphCount];
        for (var i = 0; i < glyphCount; i++)
        {
            // Glyphs past the last full metric reuse its advance: with longMetrics 3, glyph 5
            // reads entry 2 at hmtx offset 8.
            var metricIndex = Math.Min(i, longMetrics - 1);
            var at = hmtx.Offset + metricIndex * 4;
            // An advance beyond the data reads as 0 instead of throwing.
            advances[i] = at + 2 <= data.Length ? (ushort)U16(data, at) : (ushort)0;
        }

        // A glyph counts as drawable when it has outline data with a non-empty
        // bounding box.
        var shaped = new bool[glyphCount];
        for (var glyph = 0; glyph < glyphCount; glyph++)
        {
            // Short entries store half the byte offset, so a stored 0x0010 means 32 bytes; each
            // glyph needs both its own entry and the next one to find its length.
            var start = indexFormat == 0
                ? (long)U16(data, loca.Offset + glyph * 2) * 2
                : (long)U32(data, loca.Offset + glyph * 4);
            var end = indexFormat == 0
                ? (long)U16(data, loca.Offset + (glyph + 1) * 2) * 2
                : (long)U32(data, loca.Offset + (glyph + 1) * 4);
            // A zero-length entry is empty, and a header that would run past the data leaves the
            // flag false; the 10 bytes are the contour count plus the four box values.
            if (end <= start || glyf.Offset + start + 10 > data.Length)
                continue;
            var g = glyf.Offset + (int)start;
            var xMin = S16(data, g + 2);
            var yMin = S16(data, g + 4);
            var xMax = S16(data, g + 6);
            var yMax = S16(data, g + 8);
            // Either extent suffices, so a flat horizontal bar with yMin equal to yMax still
            // counts as drawn.
            shaped[glyph] = xMax > xMin || yMax > yMin;
        }

        var ascender = S16(data, hhea.Offset + 4);
        var descender = S16(data, hhea.Offset + 6);
        if (tables.TryGetValue("OS/2", out var os2) && os2.Length >= 72)
        {
            // OS/2 bit 7 at offset 62 asks for the typographic values at 68 and 70; they also
            // replace hhea values that are both zero, and the length check keeps those reads
            // inside the table.
            var useTypo = (U16(data, os2.Offset + 62) & 0x0080) != 0;
            if (useTypo || ascender == 0 && descender == 0)
            {
                ascender = S16(data, os2.Offset + 68);
                descender = S16(data, os2.Offset + 70);
            }
        }

        // No usable subtable means no lookups could succeed, so the font is rejected.
        var (map, symbol) = ReadCmap(data, cmap.Offset);
        if (map.Count == 0)
            return null;
        return new FontFace(data, unitsPerEm, map, symbol, advances, shaped, ascender, descender);
    }

    private static (Dictionary<int, ushort> Map, bool Symbol) ReadCmap(byte[] data, int offset)
    {
        // Encoding records are 8 bytes each after a 4-byte header, and each subtable offset is
        // relative to the cmap table start.
        var count = U16(data, offset + 2);
        var candidates = new List<(int Priority, int Offset, bool Symbol)>();
        for (var i = 0; i < count; i++)
        {
            var record = offset + 4 + i * 8;
            var platform = U16(data, record);
            var encoding = U16(data, record + 2);
            var subtable = offset + (int)U32(data, record + 4);
            var format = U16(data, subtable);
            // Lower numbers win: Windows format 12 first, then Unicode format 12, Windows BMP
            // format 4, Unicode format 4, any other Unicode or Windows BMP subtable, and last the
            // symbol encoding; other platforms are ignored.
            int? priority = platform switch
            {
                3 when encoding == 10 && format == 12 => 0,
                0 when format == 12 => 1,
                3 when encoding == 1 && format == 4 => 2,
                0 when format == 4 => 3,
                3 when encoding == 1 => 4,
                0 => 4,
                3 when encoding == 0 => 5,
                _ => null,
            };
            if (priority is null) continue;
            candidates.Add((priority.Value, subtable, platform == 3 && encoding == 0));
        }
        // OrderBy is stable, so equal priorities keep record order; a subtable in an unsupported
        // format or with no mappings falls through to the next candidate.
        foreach (var candidate in candidates.OrderBy(c => c.Priority))
        {
            var map = ReadSubtable(data, candidate.Offset);
            if (map.Count > 0)
                return (map, candidate.Symbol);
        }
        return ([], false);
    }

    private static Dictionary<int, ushort> ReadSubtable(byte[] data, int at)
    {
        var map = new Dictionary<int, ushort>();
        var format = U16(data, at);
        switch (format)
        {
            // Format 0 holds 256 one-byte glyph ids starting at offset 6; zero entries stay
            // unmapped.
            case 0:
                for (var i = 0; i < 256; i++)
                    if (data[at + 6 + i] != 0) map[i] = data[at + 6 + i];
                break;
            case 4:
            {
                // The header stores twice the segment count; the extra 2 bytes skip the reserved
                // word between end codes and start codes.
                var segments = U16(data, at + 6) / 2;
                var endCodes = at + 14;
                var startCodes = endCodes + segments * 2 + 2;
                var deltas = startCodes + segments * 2;
                var rangeOffsets = deltas + segments * 2;
                for (var s = 0; s < segments; s++)
                {
                    var end = U16(data, endCodes + s * 2);
                    var start = U16(data, startCodes + s * 2);
                    var delta = S16(data, deltas + s * 2);
                    var rangeOffset = U16(data, rangeOffsets + s * 2);
                    if (start > end) continue;
                    // Code 0xFFFF is never mapped, and c is an int, so an end of 0xFFFF cannot
                    // make the loop wrap.
                    for (var c = start; c <= end && c != 0xFFFF; c++)
                    {
                        int glyph;
                        if (rangeOffset == 0)
                        {
                            // Delta arithmetic wraps at 65536: c 0x41 with delta -29 gives glyph
                            // 0x24.
                            glyph = (c + delta) & 0xFFFF;
                        }
                        else
                        {
                            // The range offset counts from the address of its own entry, so s 1,
                            // offset 4 and c three past start reads rangeOffsets + 2 + 4 + 6.
                            var index = rangeOffsets + s * 2 + rangeOffset + (c - start) * 2;
                            // An index past the data skips this code instead of throwing.
                            if (index + 2 > data.Length) continue;
                            glyph = U16(data, index);
                            if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                        }
                        if (glyph != 0) map[c] = (ushort)glyph;
                    }
                }
                break;
            }
            case 6:
            {
                // Format 6 maps entryCount consecutive codes from firstCode to the ids listed from
                // offset 10.
                var first = U16(data, at + 6);
                var entries = U16(data, at + 8);
                for (var i = 0; i < entries; i++)
                {
                    var glyph = U16(data, at + 10 + i * 2);
                    if (glyph != 0) map[first + i] = (ushort)glyph;
                }
                break;
            }
            case 12:
            {
                // Groups are 12 bytes from offset 16; each maps start..end onto consecutive
                // glyphs, so start 0x1F600, end 0x1F602, glyph 100 gives glyphs 100, 101 and 102.
                long groups = U32(data, at + 12);
                for (long i = 0; i < groups; i++)
                {
                    var group = at + 16 + (int)i * 12;
                    long start = U32(data, group);
                    long end = U32(data, group + 4);
                    long glyph = U32(data, group + 8);
                    // Ranges that run backwards or reach past U+10FFFF are skipped, and ids of 0
                    // or above 65535 are dropped below.
                    if (end < start || end > 0x10FFFF) continue;
                    for (long c = start; c <= end; c++)
                    {
                        var g = glyph + (c - start);
                        if (g > 0 && g < 0x10000)
                            map[(int)c] = (ushort)g;
                    }
                }
                break;
            }
        }
        return map;
    }

    /// <summary>
    /// Symbol fonts often map only 0xF000 plus the byte, so a code below 256 missing directly is
    /// retried there: 'A' (0x41) becomes 0xF041.
    /// </summary>
    public ushort? Glyph(int character)
        => _cmap.TryGetValue(character, out var glyph)
            ? glyph
            : _symbol && character < 256 && _cmap.TryGetValue(0xF000 + character, out glyph)
                ? glyph
                : null;

    /// <summary>Text width in points at size <paramref name="size"/>.</summary>
    public double Width(string text, double size)
    {
        // Unmapped runes use glyph 0's advance; units per em 2048, 1000 units at size 12 gives
        // 1000 * 12 / 2048, about 5.86 points.
        long units = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            var glyph = Glyph(rune.Value) ?? 0;
            units += glyph < _advances.Length ? _advances[glyph] : 0;
        }
        return units * size / UnitsPerEm;
    }

    /// <summary>Ascender and descender distances (in points at size <paramref name="size"/>).</summary>
    public (double Ascender, double Descender) LineMetrics(double size)
        => (_ascender * size / UnitsPerEm, _descender * size / UnitsPerEm);

    /// <summary>
    /// Subsets to the glyphs the document uses and returns the new font. Glyph ids are
    /// kept (missing glyphs become empty), so the existing cmap and PDF widths stay valid.
    /// Null when no subset can be made; the whole font is then used.
    /// </summary>
    public byte[]? Subset(string text)
    {
        // Glyph 0 and the space glyph are always kept, and the sorted set yields unique ids in
        // ascending order.
        var glyphs = new SortedSet<ushort> { 0 };
        foreach (var rune in text.EnumerateRunes())
            if (Glyph(rune.Value) is { } glyph)
                glyphs.Add(glyph);
        if (Glyph(' ') is { } space)
            glyphs.Add(space);
        // Whatever FontSubsetter returns comes straight back, null included.
        return FontSubsetter.Subset(Data, glyphs.ToArray());
    }

    /// <summary>
    /// Big-endian readers without bounds checks; S16 sign-extends through short, so bytes FF E2
    /// give -30.
    /// </summary>
    private static int U16(byte[] d, int o) => (d[o] << 8) | d[o + 1];
    private static int S16(byte[] d, int o) => (short)((d[o] << 8) | d[o + 1]);
    private static uint U32(byte[] d, int o) => ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];

    /// <summary>Whether the font has a Unicode cmap subtable (Unicode platform, or Windows encoding 1 or 10).</summary>
    public static bool HasUnicodeCMap(byte[] bytes)
    {
        // Local readers return 0 outside the array, so truncated bytes give false instead of
        // throwing.
        int U(int o) => o + 1 < bytes.Length ? (bytes[o] << 8) | bytes[o + 1] : 0;
        // Joins two 16-bit reads into one big-endian 32-bit value.
        long L(int o) => o + 3 < bytes.Length ? ((long)U(o) << 16) | (uint)U(o + 2) : 0;

        if (bytes.Length <= 12)
            return false;
        var numTables = U(4);
        for (var i = 0; i < numTables; i++)
        {
            var entry = 12 + i * 16;
            // Every directory record tagged cmap is examined, not only the first.
            if (entry + 16 > bytes.Length || !bytes.AsSpan(entry, 4).SequenceEqual("cmap"u8))
                continue;
            var cmap = (int)L(entry + 8);
            var count = U(cmap + 2);
            for (var j = 0; j < count; j++)
            {
                var platform = U(cmap + 4 + j * 8);
                var encoding = U(cmap + 6 + j * 8);
                if (platform == 0 || platform == 3 && encoding is 1 or 10)
                    return true;
            }
        }
        return false;
    }
}
