/*
 * Turns glyph outlines into the bytes of a TrueType font and a map from Unicode scalar to glyph
 * id. Make gives glyph ids in ascending scalar order after a fixed .notdef box. It turns each path
 * into on- and off-curve points through Contours, which flattens cubics with Quadratics,
 * TryQuadratics, SubCubic and ControlPoint. It writes glyf and loca from those points and takes
 * head, hhea, hmtx and maxp figures from the same pass, then builds name, post and cmap. Finally
 * it lays out the table directory with checksums and 4-byte padding, using one big-endian Writer
 * per table.
 */
using System.Buffers.Binary;
using System.Text;

namespace ObreVia.Engine.Fonts;

/// <summary>
/// Builds a TrueType font file (FontFile2) from glyph outlines. TrueType glyf data stores quadratic curves,
/// so every cubic of a <see cref="OutlineFont.Glyph"/> path is split into quadratic pieces that stay within an error bound given in font units.
/// </summary>
public static class OutlineFont
{
    /// <summary>Builds the font and returns it with the map from Unicode scalar to glyph id; glyph 0 is .notdef.</summary>
    public static (byte[] FontFile2, Dictionary<int, ushort> ScalarToGid) Make(string name, int ascender, int descender, IReadOnlyDictionary<int, Glyph> glyphs, int unitsPerEm = 1000)
    {
        // Scalars below U+0020 are skipped; glyph ids start at 1.
        var scalars = glyphs.Keys.Where(scalar => scalar >= 0x20).Order().Take(65000).ToArray();
        // Because scalars are sorted, glyph ids rise with scalar value, and Take(65000) keeps
        // every id within a ushort; for keys {0x0A, 0x41, 0x20} the result is 0x20 → 1 and 0x41 →
        // 2, and 0x0A is dropped.
        var scalarToGid = new Dictionary<int, ushort>();
        for (var index = 0; index < scalars.Length; index++)
        {
            scalarToGid[scalars[index]] = (ushort)(index + 1);
        }

        // Glyph 0 (.notdef) is a plain box.
        var notdef = new VectorPath
        {
            Elements =
            [
                PathElement.MoveTo(new PdfPoint(50, 0)),
                PathElement.LineTo(new PdfPoint(unitsPerEm * 0.45, 0)),
                PathElement.LineTo(new PdfPoint(unitsPerEm * 0.45, ascender * 0.85)),
                PathElement.LineTo(new PdfPoint(50, ascender * 0.85)),
                PathElement.ClosePath,
            ],
        };
        // .notdef goes first so that a glyph's index in ordered equals its glyph id; its advance
        // is half an em.
        var ordered = new List<Glyph> { new(notdef, unitsPerEm / 2.0) };
        ordered.AddRange(scalars.Select(scalar => glyphs[scalar]));

        var glyfWriter = new Writer();
        var locaOffsets = new List<uint>();
        var hmtx = new List<(ushort Advance, short BearingLeft, (short XMin, short YMin, short XMax, short YMax)? Bounds)>();
        var maxPoints = 0;
        var maxContours = 0;
        foreach (var glyph in ordered)
        {
            // The offset is taken before any bytes are written; a glyph with no contours writes
            // nothing, so its next offset is the same and its glyf length is zero.
            locaOffsets.Add((uint)glyfWriter.Length);
            var contours = Contours(glyph.Path);
            // A negative advance clamps to 0, and anything above 65535 clamps to 65535.
            var advance = (ushort)Math.Clamp((int)Math.Round(glyph.Advance), 0, 0xFFFF);
            if (contours.Count == 0)
            {
                hmtx.Add((advance, 0, null));
                continue;
            }
            // Points are flattened in contour order, and the bounds include off-curve control
            // points, so a box can reach past the drawn curve.
            var points = contours.SelectMany(c => c).ToList();
            var xMin = points.Min(p => p.X);
            var xMax = points.Max(p => p.X);
            var yMin = points.Min(p => p.Y);
            var yMax = points.Max(p => p.Y);
            // The left side bearing is xMin, which matches the head flag that puts the left side
            // bearing at x=0.
            hmtx.Add((advance, xMin, (xMin, yMin, xMax, yMax)));
            maxPoints = Math.Max(maxPoints, points.Count);
            maxContours = Math.Max(maxContours, contours.Count);
            glyfWriter.I16((short)contours.Count);
            glyfWriter.I16(xMin); glyfWriter.I16(yMin); glyfWriter.I16(xMax); glyfWriter.I16(yMax);
            // endPtsOfContours holds cumulative last indices: contours of 4 and 3 points give 3
            // and 6.
            var endPoint = -1;
            foreach (var contour in contours)
            {
                endPoint += contour.Count;
                glyfWriter.U16((ushort)endPoint);
            }
            glyfWriter.U16(0); // instructionLength
            foreach (var point in points)
            {
                // Point flags: only the on-curve bit; every coordinate is a 16-bit delta, no repeats.
                glyfWriter.Byte((byte)(point.OnCurve ? 0x01 : 0x00));
            }
            // Each coordinate is stored as its difference from the previous point, starting from
            // 0; for X values 50 then 450 the stored values are 50 then 400.
            short previousX = 0;
            foreach (var point in points) { glyfWriter.I16((short)(point.X - previousX)); previousX = point.X; }
            short previousY = 0;
            foreach (var point in points) { glyfWriter.I16((short)(point.Y - previousY)); previousY = point.Y; }
            // Each glyph starts on a 4-byte boundary; long loca offsets can address any such
            // position.
            glyfWriter.Pad();
        }
        // The closing offset marks the end of glyf, so loca has one more entry than there are
        // glyphs and the last glyph's length can be read.
        locaOffsets.Add((uint)glyfWriter.Length);

        // The font box is the union of all glyph boxes; the fallbacks from descender, unitsPerEm
        // and ascender apply only when no glyph produced a contour.
        var boundsBoxes = hmtx.Where(h => h.Bounds is not null).Select(h => h.Bounds!.Value).ToList();
        var fontXMin = boundsBoxes.Count > 0 ? boundsBoxes.Min(b => b.XMin) : (short)0;
        var fontYMin = boundsBoxes.Count > 0 ? boundsBoxes.Min(b => b.YMin) : Clamp16(descender);
        var fontXMax = boundsBoxes.Count > 0 ? boundsBoxes.Max(b => b.XMax) : Clamp16(unitsPerEm);
        var fontYMax = boundsBoxes.Count > 0 ? boundsBoxes.Max(b => b.YMax) : Clamp16(ascender);
        var maxAdvance = hmtx.Count > 0 ? hmtx.Max(h => h.Advance) : (ushort)0;

        var locaWriter = new Writer();
        // Each offset is written as 32 bits, to match indexToLocFormat 1 in head.
        foreach (var offset in locaOffsets) { locaWriter.U32(offset); }

        // head: long loca offsets so glyf offsets never overflow.
        var head = new Writer();
        head.U32(0x00010000); // version 1.0
        head.U32(0x00010000); // fontRevision
        head.U32(0); // checksumAdjustment (left 0)
        head.U32(0x5F0F3CF5); // magicNumber
        head.U16(11); // flags: baseline at y=0, left sidebearing at x=0, integer ppem
        head.U16((ushort)unitsPerEm);
        head.U32(0); head.U32(0); // created, modified (LONGDATETIME)
        head.U32(0); head.U32(0);
        head.I16(fontXMin); head.I16(fontYMin); head.I16(fontXMax); head.I16(fontYMax);
        head.U16(0); // macStyle
        head.U16(8); // lowestRecPPEM
        head.I16(2); // fontDirectionHint
        head.I16(1); // indexToLocFormat: long offsets
        head.I16(0); // glyphDataFormat

        // hhea: vertical metrics and horizontal extents in font units.
        var hhea = new Writer();
        hhea.U32(0x00010000);
        hhea.I16(Clamp16(ascender)); hhea.I16(Clamp16(descender)); hhea.I16(0); // ascender, descender, lineGap
        hhea.U16(maxAdvance);
        // These are minLeftSideBearing taken from the font xMin, minRightSideBearing written as 0,
        // and xMaxExtent taken from the font xMax.
        hhea.I16(fontXMin); hhea.I16(0); hhea.I16(fontXMax);
        hhea.I16(1); hhea.I16(0); hhea.I16(0); // caretSlopeRise, Run, Offset
        // These are four reserved fields, all zero.
        for (var spacer = 0; spacer < 4; spacer++) { hhea.I16(0); }
        hhea.I16(0); // metricDataFormat
        // numberOfHMetrics equals the glyph count, so every glyph gets a full advance and bearing
        // pair from hmtxWriter.
        hhea.U16((ushort)ordered.Count);

        var hmtxWriter = new Writer();
        foreach (var entry in hmtx)
        {
            hmtxWriter.U16(entry.Advance);
            hmtxWriter.I16(entry.BearingLeft);
        }

        var maxp = new Writer();
        maxp.U32(0x00010000);
        maxp.U16((ushort)ordered.Count);
        // maxPoints is raised to at least 4 and maxContours to at least 1.
        maxp.U16((ushort)Math.Clamp(Math.Max(maxPoints, 4), 0, 0xFFFF));
        maxp.U16((ushort)Math.Clamp(Math.Max(maxContours, 1), 0, 0xFFFF));
        maxp.U16(0); maxp.U16(0); // compound components
        maxp.U16(1); maxp.U16(0); maxp.U16(0); maxp.U16(0); maxp.U16(0); maxp.U16(0); // maxZones, then the remaining limits
        maxp.U16(0); maxp.U16(0); maxp.U16(0);

        var post = new Writer();
        post.U32(0x00030000); // version 3.0: no per-glyph names
        post.U32(0); // italicAngle
        post.I16(-100); post.I16(50); // underlinePosition, Thickness (advisory)
        for (var unused = 0; unused < 5; unused++) { post.U32(0); } // isFixedPitch, min/maxMemType42, min/maxMemType1

        // The PostScript name (id 6) keeps only letters and digits: "Obre Via-1" becomes
        // "ObreVia1", and an empty result becomes "Outlines".
        var sanitized = new string(name.Where(char.IsLetterOrDigit).ToArray());
        (ushort Id, string Value)[] names =
        {
            (1, name), (2, "Regular"), (4, name),
            (6, sanitized.Length == 0 ? "Outlines" : sanitized),
        };
        var nameWriter = new Writer();
        nameWriter.U16(0); nameWriter.U16((ushort)names.Length);
        // Strings start after the 6-byte header and 12 bytes per record; for 4 records that is 54.
        var storageOffset = (ushort)(6 + names.Length * 12);
        nameWriter.U16(storageOffset);
        var storage = new Writer();
        foreach (var (id, value) in names)
        {
            // Windows / Unicode BMP / en-US: strings are UTF-16BE.
            nameWriter.U16(3); nameWriter.U16(1); nameWriter.U16(0x0409); nameWriter.U16(id);
            // The length counts 2 bytes per UTF-16 code unit, and the offset is relative to the
            // start of storage, because each string is appended there right after its record is
            // written.
            nameWriter.U16((ushort)(value.Length * 2)); nameWriter.U16((ushort)storage.Length);
            foreach (var character in value) { storage.U16(character); }
        }
        nameWriter.Bytes(storage.ToArray());
        // Format 4 reaches only the BMP, and each scalar becomes its own one-code segment, plus
        // the required closing 0xFFFF segment.
        var scalarsBmp = scalars.Where(scalar => scalar <= 0xFFFF).ToArray();
        var segCount = scalarsBmp.Length + 1;
        var format4Writer = new Writer();
        var searchRange = 1;
        var entrySelector = 0;
        // searchRange becomes the largest power of two not above segCount; for 5 scalars, segCount
        // 6 gives 4 and entrySelector 2, stored as 8, 2 and rangeShift 12 − 8 = 4.
        while (searchRange * 2 <= segCount) { searchRange *= 2; entrySelector++; }
        // The length is 16 bytes of fixed fields plus 8 per segment, for its end code, start code,
        // delta and range offset.
        format4Writer.U16(4); format4Writer.U16((ushort)(16 + segCount * 8));
        format4Writer.U16(0); format4Writer.U16((ushort)(segCount * 2));
        format4Writer.U16((ushort)(searchRange * 2)); format4Writer.U16((ushort)entrySelector);
        format4Writer.U16((ushort)(segCount * 2 - searchRange * 2));
        foreach (var scalar in scalarsBmp) format4Writer.U16((ushort)scalar); // endCode; final segment 0xFFFF
        format4Writer.U16(0xFFFF);
        format4Writer.U16(0); // reserved
        foreach (var scalar in scalarsBmp) format4Writer.U16((ushort)scalar); // start scalar
        format4Writer.U16(0xFFFF);
        // The delta wraps modulo 65536: scalar 0x41 with glyph 2 gives 2 − 65 = −63, stored as
        // 0xFFC1, and a reader adding it to 0x41 modulo 65536 gets 2.
        foreach (var scalar in scalarsBmp) format4Writer.U16((ushort)(scalarToGid[scalar] - scalar)); // idDelta
        // A delta of 1 maps 0xFFFF to glyph 0.
        format4Writer.U16(1);
        for (var pad = 0; pad < segCount; pad++) format4Writer.U16(0); // idRangeOffset: deltas only
        var format12Writer = new Writer();
        // Format 12 holds one single-code group per scalar, including those above the BMP; the
        // header is 16 bytes plus 12 per group.
        format12Writer.U16(12); format12Writer.U16(0); format12Writer.U32((uint)(16 + scalars.Length * 12));
        format12Writer.U32(0); format12Writer.U32((uint)scalars.Length); // language, numGroups
        foreach (var scalar in scalars) { format12Writer.U32((uint)scalar); format12Writer.U32((uint)scalar); format12Writer.U32(scalarToGid[scalar]); }
        var cmap = new Writer();
        // When format 4 fits, the cmap header (4 bytes plus two 8-byte records) puts format 4 at
        // offset 20 and format 12 right after it.
        if (16 + segCount * 8 <= 0xFFFF)
        {
            cmap.U16(0); cmap.U16(2); // two encoding records: Windows BMP format 4, Windows full repertoire format 12
            cmap.U16(3); cmap.U16(1); cmap.U32(20);
            cmap.U16(3); cmap.U16(10); cmap.U32((uint)(20 + format4Writer.Length));
            cmap.Bytes(format4Writer.ToArray());
        }
        else
        {
            // Format 4 would overflow its 16-bit length: format 12 only.
            cmap.U16(0); cmap.U16(1); cmap.U16(3); cmap.U16(10); cmap.U32(12);
        }
        // Format 12 is written last in both branches, which is where the encoding records point.
        cmap.Bytes(format12Writer.ToArray());

        // Table records must be sorted by tag.
        (string Tag, byte[] Data)[] tables =
        {
            ("cmap", cmap.ToArray()), ("glyf", glyfWriter.ToArray()), ("head", head.ToArray()), ("hhea", hhea.ToArray()),
            ("hmtx", hmtxWriter.ToArray()), ("loca", locaWriter.ToArray()), ("maxp", maxp.ToArray()), ("name", nameWriter.ToArray()), ("post", post.ToArray()),
        };
        var fontWriter = new Writer();
        var tableSearchRange = 1;
        var tableEntrySelector = 0;
        // For 9 tables tableSearchRange ends at 8 and tableEntrySelector at 3, so the directory stores
        // 128, 3 and rangeShift 144 − 128 = 16.
        while (tableSearchRange * 2 <= tables.Length) { tableSearchRange *= 2; tableEntrySelector++; }
        fontWriter.U32(0x00010000);
        fontWriter.U16((ushort)tables.Length); fontWriter.U16((ushort)(tableSearchRange * 16));
        fontWriter.U16((ushort)tableEntrySelector); fontWriter.U16((ushort)(tables.Length * 16 - tableSearchRange * 16));
        // Table data starts after the 12-byte header and the 16-byte records, and each offset
        // advances by the table length rounded up to 4, matching the Pad after each table below.
        var tableOffset = 12 + tables.Length * 16;
        foreach (var (tag, data) in tables)
        {
            // Each tag is four ASCII characters, which makes the record 16 bytes with the three
            // 32-bit fields.
            fontWriter.Bytes(Encoding.ASCII.GetBytes(tag));
            fontWriter.U32(Checksum(data));
            fontWriter.U32((uint)tableOffset);
            fontWriter.U32((uint)data.Length);
            tableOffset += (data.Length + 3) & ~3;
        }
        foreach (var (_, data) in tables)
        {
            fontWriter.Bytes(data);
            fontWriter.Pad();
        }
        return (fontWriter.ToArray(), scalarToGid);
    }

    /// <summary>Splits a path into closed contours of font-unit points, cubics turned into quadratics by <see cref="Quadratics"/>.</summary>
    internal static List<List<(short X, short Y, bool OnCurve)>> Contours(VectorPath path)
    {
        // Emit rounds each point and clamps it to short. A Move closes any open contour before
        // starting one, and a Curve draws from current, the last point written. Each quadratic
        // piece adds one off-curve control and then its on-curve end.
        var contours = new List<List<(short, short, bool)>>();
        var contour = new List<(short X, short Y, bool OnCurve)>();
        var current = PdfPoint.Zero;
        void Emit(PdfPoint point, bool onCurve)
            => contour.Add(((short)Math.Clamp((int)Math.Round(point.X), short.MinValue, short.MaxValue),
                (short)Math.Clamp((int)Math.Round(point.Y), short.MinValue, short.MaxValue), onCurve));
        void Close()
        {
            // For M(0,0) L(10,0) L(0,0) Z the final on-curve point repeats the start and is
            // dropped, which leaves 2 points.
            if (contour.Count > 1 && contour[^1].OnCurve && contour[0].X == contour[^1].X && contour[0].Y == contour[^1].Y)
            {
                contour.RemoveAt(contour.Count - 1); // closing point repeats the start; the contour is implicitly closed
            }
            // A contour of one point or fewer, such as a lone MoveTo, is discarded.
            if (contour.Count > 1) contours.Add(contour);
            contour = new List<(short, short, bool)>();
        }
        foreach (var element in path.Elements)
        {
            switch (element.Type)
            {
                case PathElement.Kind.Move: Close(); Emit(element.P1, true); current = element.P1; break;
                case PathElement.Kind.Line: Emit(element.P1, true); current = element.P1; break;
                case PathElement.Kind.Curve:
                    // The tolerance is half a font unit, measured before coordinates are rounded.
                    foreach (var (control, end) in Quadratics(current, element.P1, element.P2, element.P3, 0.5))
                    {
                        Emit(control, false);
                        Emit(end, true);
                    }
                    current = element.P3;
                    break;
                case PathElement.Kind.Close: Close(); break;
            }
        }
        // This flushes a path that ends without ClosePath.
        Close();
        return contours;
    }

    /// <summary>Approximates a cubic by the fewest equal quadratic pieces (up to 15) that stay within the tolerance; otherwise uses 16 pieces.</summary>
    internal static List<(PdfPoint Control, PdfPoint End)> Quadratics(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double tolerance)
    {
        // Piece counts are tried in order from 1 up to 15, and the first count whose pieces all
        // fit is returned.
        for (var count = 1; count < 16; count++)
        {
            var result = TryQuadratics(p0, p1, p2, p3, count, tolerance);
            if (result != null) return result;
        }
        // No fit within the tolerance: fall back to 16 equal pieces.
        var pieces = new List<(PdfPoint, PdfPoint)>();
        for (var index = 0; index < 16; index++)
        {
            // The fallback pieces are not checked against the tolerance.
            var piece = SubCubic(p0, p1, p2, p3, index / 16.0, (index + 1) / 16.0);
            pieces.Add((ControlPoint(piece), piece.P3));
        }
        return pieces;
    }

    /// <summary>
    /// Adds the data as big-endian 32-bit words, with uint addition wrapping around and the tail
    /// filled with zeros; bytes 01 02 03 give the word 0x01020300.
    /// </summary>
    private static uint Checksum(byte[] data)
    {
        var padded = (data.Length + 3) & ~3;
        uint sum = 0;
        for (var offset = 0; offset < padded; offset += 4)
        {
            uint word = 0;
            for (var k = 0; k < 4; k++) word = (word << 8) | (offset + k < data.Length ? data[offset + k] : 0u);
            sum += word;
        }
        return sum;
    }

    /// <summary>
    /// Saturates rather than wrapping: 40000 becomes 32767, −40000 becomes −32768.
    /// </summary>
    internal static short Clamp16(int value) => (short)Math.Clamp(value, short.MinValue, short.MaxValue);

    /// <summary>
    /// Collects bytes in a MemoryStream and writes every multi-byte value big-endian, as the
    /// TrueType tables need.
    /// </summary>
    private sealed class Writer
    {
        private readonly MemoryStream _stream = new();
        public int Length => (int)_stream.Length;
        public void Byte(byte value) => _stream.WriteByte(value);
        public void U16(ushort value) { Span<byte> bytes = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(bytes, value); _stream.Write(bytes); }
        public void I16(short value) => U16(unchecked((ushort)value));
        public void U32(uint value) { Span<byte> bytes = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, value); _stream.Write(bytes); }
        public void Bytes(byte[] values) => _stream.Write(values);
        public void Pad() { while (_stream.Length % 4 != 0) { _stream.WriteByte(0); } }
        public byte[] ToArray() => _stream.ToArray();
    }

    /// <summary>Splits the cubic into count equal spans, each as one quadratic; <c>null</c> when any span misses the tolerance at its quarter points.</summary>
    private static List<(PdfPoint Control, PdfPoint End)>? TryQuadratics(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, int count, double tolerance)
    {
        // Each span's quadratic is compared with the span's cubic at the same parameter values
        // 0.25, 0.5 and 0.75; the end points match by construction.
        var result = new List<(PdfPoint, PdfPoint)>();
        for (var index = 0; index < count; index++)
        {
            var piece = SubCubic(p0, p1, p2, p3, (double)index / count, (double)(index + 1) / count);
            var control = ControlPoint(piece);
            foreach (var fraction in new[] { 0.25, 0.5, 0.75 })
            {
                var cubic = CubicAt(piece.P0, piece.P1, piece.P2, piece.P3, fraction);
                var quadratic = QuadraticAt(piece.P0, control, piece.P3, fraction);
                if (cubic.DistanceTo(quadratic) > tolerance) return null;
            }
            result.Add((control, piece.P3));
        }
        return result;
    }

    /// <summary>
    /// Evaluates the cubic in Bernstein form; t 0 gives a and t 1 gives d.
    /// </summary>
    internal static PdfPoint CubicAt(PdfPoint a, PdfPoint b, PdfPoint c, PdfPoint d, double t)
    {
        var u = 1 - t;
        return new PdfPoint(
            u * u * u * a.X + 3 * u * u * t * b.X + 3 * u * t * t * c.X + t * t * t * d.X,
            u * u * u * a.Y + 3 * u * u * t * b.Y + 3 * u * t * t * c.Y + t * t * t * d.Y);
    }

    internal static PdfPoint QuadraticAt(PdfPoint a, PdfPoint q, PdfPoint d, double t)
    {
        var u = 1 - t;
        return new PdfPoint(
            u * u * a.X + 2 * u * t * q.X + t * t * d.X,
            u * u * a.Y + 2 * u * t * q.Y + t * t * d.Y);
    }

    /// <summary>
    /// Gives the first derivative of the cubic with respect to t.
    /// </summary>
    private static PdfPoint Derivative(double t, PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3)
    {
        var u = 1 - t;
        return new PdfPoint(
            3 * (u * u * (p1.X - p0.X) + 2 * u * t * (p2.X - p1.X) + t * t * (p3.X - p2.X)),
            3 * (u * u * (p1.Y - p0.Y) + 2 * u * t * (p2.Y - p1.Y) + t * t * (p3.Y - p2.Y)));
    }

    /// <summary>The part of the cubic between t0 and t1 as its own cubic (inner control points from the end derivatives).</summary>
    private static (PdfPoint P0, PdfPoint P1, PdfPoint P2, PdfPoint P3) SubCubic(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double t0, double t1)
    {
        // The end points come from evaluating the whole curve at t0 and t1. The inner controls
        // step along the end derivatives scaled by (t1 − t0)/3, because a cubic's end derivative
        // is three times its first control leg. For t0 0 and t1 1 this returns the original
        // control points.
        var a = CubicAt(p0, p1, p2, p3, t0);
        var d = CubicAt(p0, p1, p2, p3, t1);
        var dt = (t1 - t0) / 3d;
        var startSpeed = Derivative(t0, p0, p1, p2, p3);
        var endSpeed = Derivative(t1, p0, p1, p2, p3);
        return (a, new PdfPoint(a.X + startSpeed.X * dt, a.Y + startSpeed.Y * dt), new PdfPoint(d.X - endSpeed.X * dt, d.Y - endSpeed.Y * dt), d);
    }

    /// <summary>
    /// The result is the average of the two quadratic controls implied by the tangent at each end.
    /// When the cubic is a raised quadratic with control Q, so P1 = (P0 + 2Q)/3 and P2 = (P3 +
    /// 2Q)/3, it returns exactly Q.
    /// </summary>
    internal static PdfPoint ControlPoint((PdfPoint P0, PdfPoint P1, PdfPoint P2, PdfPoint P3) part) =>
        new((3 * (part.P1.X + part.P2.X) - part.P0.X - part.P3.X) / 4d, (3 * (part.P1.Y + part.P2.Y) - part.P0.Y - part.P3.Y) / 4d);

    /// <summary>A glyph outline in font units with its advance width.</summary>
    public sealed record Glyph(VectorPath Path, double Advance);
}
