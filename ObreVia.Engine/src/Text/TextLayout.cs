/*
 * Reads the characters of a PDFium text page into Glyph records, joins them into lines and then
 * into paragraph-like TextBlocks, and guesses each block's alignment, font style and any reason it
 * can't be edited. The expected order is Glyphs, then Lines, then TopToBottom for rotated pages,
 * then Blocks, which needs the same glyph list and the page handle. The public helpers prepare
 * replacement text and check the result: which characters can be written, list markers, line-break
 * cleanup, word wrapping, whitespace stripping and a pixel comparison of two renders.
 */
using System.Globalization;
using System.Text;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Text;

public static class TextLayout
{
    /// <summary>
    /// Runes that count as a bullet in StartsListItem, but only when whitespace follows them.
    /// </summary>
    private const string ListMarks = "•◦▪▫‣●○■□◆◇★☐☑✓-–*・";
    /// <summary>
    /// Lower-case substrings that mark a font name as bold.
    /// </summary>
    private static readonly string[] BoldNames = ["bold", "black", "heavy", "semibold", "demi"];

    /// <summary>
    /// PDFium's hyphen flag turns the character into a plain '-'. A value that isn't a valid
    /// scalar, such as a surrogate, yields null, and Glyphs skips that character.
    /// </summary>
    internal static Rune? Character(IntPtr text, int index)
    {
        if (Native.FPDFText_IsHyphen(text, index) == 1)
        {
            return new Rune('-');
        }
        uint value = Native.FPDFText_GetUnicode(text, index);
        return Rune.IsValid((int)value) ? new Rune((int)value) : (Rune?)null;
    }

    /// <summary>
    /// One glyph per character of the text page that reads as a Unicode scalar, with everything the
    /// layout and the edit checks need to know about it.
    /// </summary>
    internal static unsafe List<Glyph> Glyphs(IntPtr text)
    {
        var glyphs = new List<Glyph>();
        int count = Native.FPDFText_CountChars(text);
        for (int i = 0; i < count; i++)
        {
            // Index keeps PDFium's character index, so the indices of the kept glyphs can have
            // gaps.
            if (Character(text, i) is not { } scalar) continue;
            double x = 0, y = 0;
            Native.FPDFText_GetCharOrigin(text, i, &x, &y);
            FS_RECTF box;
            // A character without a box gets an empty one at its origin.
            var rect = Native.FPDFText_GetLooseCharBox(text, i, &box) != 0 ? PdfRect.FromEdges(box.Left, box.Bottom, box.Right, box.Top) : new PdfRect(x, y, 0, 0);
            int flags = 0;
            // The font name comes as UTF-8 with a terminating zero, asked for twice: once for its
            // length, once for the bytes.
            string name = "";
            uint length = Native.FPDFText_GetFontInfo(text, i, null, 0, &flags);
            // A length of 0 or 1 means there is no name, or only the terminator, so the name stays
            // empty.
            if (length > 1)
            {
                var bytes = new byte[length];
                fixed (byte* buffer = bytes) Native.FPDFText_GetFontInfo(text, i, buffer, length, &flags);
                // The last byte is the terminator and is dropped.
                name = Encoding.UTF8.GetString(bytes, 0, (int)length - 1);
            }
            // Alpha starts at 255, so a call that writes nothing leaves the glyph opaque black.
            uint r = 0, g = 0, b = 0, a = 255;
            Native.FPDFText_GetFillColor(text, i, &r, &g, &b, &a);
            glyphs.Add(new Glyph
            {
                Index = i,
                Scalar = scalar,
                Generated = Native.FPDFText_IsGenerated(text, i) == 1,
                Origin = new PdfPoint(x, y),
                Box = rect,
                Size = Native.FPDFText_GetFontSize(text, i),
                Object = Native.FPDFText_GetTextObject(text, i),
                FontName = name,
                Flags = flags,
                Weight = Native.FPDFText_GetFontWeight(text, i),
                Color = Rgba.FromBytes(r, g, b, a),
                Angle = Native.FPDFText_GetCharAngle(text, i),
                MapError = Native.FPDFText_HasUnicodeMapError(text, i) == 1,
            });
        }
        return glyphs;
    }

    /// <summary>
    /// Splits the glyph stream into lines. A generated \n or \r always ends a line, and other
    /// generated glyphs are kept only after a real one. A real glyph starts a new line when its
    /// baseline moves by at least 35% of the larger font size, or when the gap from the previous
    /// real glyph's box is below minus half that size or above four times it. For example, with
    /// size 10 and a previous MaxX of 100, a glyph at MinX 145 gives distance 45 &gt; 40 and breaks
    /// the line.
    /// </summary>
    internal static List<LineDraft> Lines(List<Glyph> glyphs)
    {
        var lines = new List<LineDraft>();
        var current = new List<Glyph>();
        void Flush()
        {
            while (current.Count > 0 && (current[^1].Generated || Rune.IsWhiteSpace(current[^1].Scalar))) current.RemoveAt(current.Count - 1);
            if (current.Any(g => !g.Generated)) lines.Add(new LineDraft(current));
            current = new List<Glyph>();
        }
        foreach (var glyph in glyphs)
        {
            if (glyph.Generated && glyph.Scalar.Value is '\n' or '\r') Flush();
            else if (glyph.Generated)
            {
                if (current.Count > 0) current.Add(glyph);
            }
            else
            {
                int index = current.FindLastIndex(g => !g.Generated);
                if (index >= 0)
                {
                    var old = current[index];
                    // The floor of 1 stops zero font sizes from shrinking every threshold to zero.
                    double size = Math.Max(Math.Max(old.Size, glyph.Size), 1);
                    bool same = Math.Abs(glyph.Origin.Y - old.Origin.Y) < size * 0.35;
                    double distance = glyph.Box.MinX - old.Box.MaxX;
                    if (!same || distance < -size * 0.5 || distance > size * 4) Flush();
                }
                current.Add(glyph);
            }
        }
        Flush();
        return lines;
    }

    /// <summary>
    /// Only rotation 1 is reordered; other rotations return the list unchanged. A run continues
    /// while each line's start stays within half a size of the previous line's and its Y rises, and
    /// each run is then reversed. Lines at Y 100, 120 and 140 with the same start come out as 140,
    /// 120, 100.
    /// </summary>
    internal static List<LineDraft> TopToBottom(List<LineDraft> lines, int rotation)
    {
        if (rotation != 1) return lines;
        var result = new List<LineDraft>();
        var column = new List<LineDraft>();
        foreach (var line in lines)
        {
            if (column.Count > 0 && (Math.Abs(line.Start - column[^1].Start) > Math.Max(column[^1].Size, 1) * 0.5 || line.Origin.Y <= column[^1].Origin.Y))
            {
                column.Reverse();
                result.AddRange(column);
                column = new List<LineDraft>();
            }
            column.Add(line);
        }
        column.Reverse();
        result.AddRange(column);
        return result;
    }

    internal static List<TextBlock> Blocks(List<LineDraft> lines, List<Glyph> glyphs, int page, IntPtr pageHandle)
    {
        // A line joins the previous block only with the same font name, colour and size within
        // 15%, a baseline gap between 0.6 and 2 sizes that differs from the block's first gap by
        // under 0.35 sizes, alignment with the block's first line by start, middle or right edge,
        // and no list marker. With size 10, a gap must lie in (6, 20).
        var grouped = new List<List<LineDraft>>();
        foreach (var line in lines)
        {
            if (grouped.Count == 0)
            {
                grouped.Add([line]);
                continue;
            }
            var previousBlock = grouped[^1];
            var last = previousBlock[^1];
            var first = previousBlock[0];
            double size = Math.Max(last.Size, 1);
            double gap = last.Origin.Y - line.Origin.Y;
            // For a one-line block, the current gap stands in, so the spacing test always passes
            // for the second line.
            double previousGap = previousBlock.Count > 1 ? previousBlock[0].Origin.Y - previousBlock[1].Origin.Y : gap;
            bool sameParagraphStyle = Math.Abs(line.Size - last.Size) <= size * 0.15
                && line.Real.FirstOrDefault().FontName == last.Real.FirstOrDefault().FontName
                && line.Real.FirstOrDefault().Color == last.Real.FirstOrDefault().Color;
            bool closeLine = gap > size * 0.6 && gap < size * 2 && Math.Abs(gap - previousGap) < size * 0.35;
            bool alignedWithFirst = Math.Abs(line.Origin.X - first.Origin.X) < size * 1.5
                || Math.Abs((line.Origin.X + line.Right) / 2 - (first.Origin.X + first.Right) / 2) < size
                || Math.Abs(line.Right - first.Right) < size * 0.5;
            if (sameParagraphStyle && closeLine && alignedWithFirst && !StartsListItem(line.Text)) previousBlock.Add(line);
            else grouped.Add([line]);
        }
        // Maps each text object to the indices of its visible real characters, so Blocks can tell
        // whether an object's text reaches outside a block.
        var objectCharacters = new Dictionary<IntPtr, HashSet<int>>();
        foreach (var glyph in glyphs)
        {
            if (glyph.Generated || Rune.IsWhiteSpace(glyph.Scalar) || glyph.Object == IntPtr.Zero) continue;
            if (!objectCharacters.TryGetValue(glyph.Object, out var characters)) objectCharacters[glyph.Object] = characters = [];
            characters.Add(glyph.Index);
        }
        // Holds only text objects found at the page's top level; a glyph whose object isn't among
        // them marks its block InGraphic.
        var textObjects = new HashSet<IntPtr>();
        int count = Native.FPDFPage_CountObjects(pageHandle);
        for (int i = 0; i < count; i++)
        {
            var item = Native.FPDFPage_GetObject(pageHandle, i);
            if (item != IntPtr.Zero && Native.FPDFPageObj_GetType(item) == Native.FPDF_PAGEOBJ_TEXT) textObjects.Add(item);
        }
        var blocks = new List<TextBlock>();
        for (int i = 0; i < grouped.Count; i++)
        {
            var block = grouped[i];
            var items = block.SelectMany(l => l.Real).ToList();
            // Never empty, because every line kept by Lines has a real glyph.
            var first = items[0];
            var box = block.Aggregate(PdfRect.Null, (value, l) => value.Union(l.Box));
            // The mean baseline step across the block; a single line uses 1.2 times its font size.
            double interval = block.Count > 1 ? (block[0].Origin.Y - block[^1].Origin.Y) / (block.Count - 1) : first.Size * 1.2;
            var starts = block.Select(l => l.Start).ToList();
            var rights = block.Select(l => l.Right).ToList();
            TextBlock.TextAlignment alignment;
            // The tests run in order and the first match wins. Justified needs three or more
            // lines, starts within half a size, every right edge but the last within 0.15 size,
            // and a last line no longer than the first. With size 10, starts 50, 80, 65 and rights
            // 150, 120, 135 fail Justified and Right, but their midpoints are all 100, so the
            // block is Center.
            if (block.Count > 2 && Spread(starts) < first.Size * 0.5 && Spread(rights.Take(rights.Count - 1)) < first.Size * 0.15 && rights[^1] <= rights[0] + first.Size * 0.15)
                alignment = TextBlock.TextAlignment.Justified;
            else if (block.Count > 1 && Spread(starts) > first.Size && Spread(rights) < first.Size * 0.5)
                alignment = TextBlock.TextAlignment.Right;
            else if (block.Count > 1 && Spread(starts) > first.Size && Spread(starts.Zip(rights, (l, r) => (l + r) / 2)) < first.Size)
                alignment = TextBlock.TextAlignment.Center;
            else alignment = TextBlock.TextAlignment.Left;
            string font = first.FontName.ToLowerInvariant();
            // The flag bits are the PDF font-descriptor flags: 1 for fixed pitch and 2 for serif.
            // Because && binds tighter than ||, "serif" counts only when "sans" is absent.
            var family = font.Contains("courier") || font.Contains("mono") || (first.Flags & 1) != 0 ? FontLibrary.Family.Mono : font.Contains("times") || font.Contains("georgia") || font.Contains("garamond") || font.Contains("cambria") || font.Contains("minion") || font.Contains("serif") && !font.Contains("sans") || (first.Flags & 2) != 0 ? FontLibrary.Family.Serif : FontLibrary.Family.Sans;
            // 0x40000 is the ForceBold flag, and 64 on the next line is the Italic flag.
            bool bold = first.Weight >= 600 || BoldNames.Any(font.Contains) || (first.Flags & 0x40000) != 0;
            bool italic = font.Contains("italic") || font.Contains("oblique") || (first.Flags & 64) != 0;
            // Whitespace is left out here, as it is in objectCharacters, so the Joined subset test
            // compares like with like.
            var blockCharacters = items.Where(g => !Rune.IsWhiteSpace(g.Scalar)).Select(g => g.Index).ToHashSet();
            var blockObjects = items.Where(g => g.Object != 0).Select(g => g.Object).ToHashSet();
            TextEditProblem? problem = null;
            // The first matching problem wins. A glyph angle more than 0.01 from a multiple of 2π
            // gives Angled, and an object with visible characters outside the block gives Joined.
            // Render mode 3 is the PDF mode for invisible text.
            if (items.Any(g => Math.Abs(Math.IEEERemainder(g.Angle, Math.PI * 2)) > 0.01)) problem = TextEditProblem.Angled;
            else if (items.Any(g => g.Object == IntPtr.Zero) || !blockObjects.IsSubsetOf(textObjects)) problem = TextEditProblem.InGraphic;
            else if (blockObjects.Any(o => !(objectCharacters.TryGetValue(o, out var c) ? c : new HashSet<int>()).IsSubsetOf(blockCharacters))) problem = TextEditProblem.Joined;
            else if (blockObjects.Any(o => Native.FPDFTextObj_GetTextRenderMode(o) == 3)) problem = TextEditProblem.Invisible;
            else if (items.Any(g => g.MapError)) problem = TextEditProblem.NoUnicode;
            blocks.Add(new TextBlock
            {
                Page = page,
                Id = i,
                Lines = new(block.Select(line => new TextBlock.Line(line.Text, line.Origin, line.Right - line.Origin.X, line.Glyphs.Count > 0 ? line.Glyphs[0].Index : 0, line.Glyphs.Count > 0 ? line.Glyphs[^1].Index + 1 : 1))),
                Bounds = box,
                FontSize = first.Size,
                FontName = first.FontName,
                Style = new(family, bold, italic),
                Color = first.Color,
                LineSpacing = interval,
                Alignment = alignment,
                Problem = problem
            });
        }
        return blocks;
    }

    /// <summary>
    /// A line being built; Real excludes generated glyphs. Origin, Right and Box use the
    /// non-whitespace real glyphs and fall back to all real glyphs. Size is the median, taking the
    /// upper middle for even counts: sizes 9, 10, 12, 12 give 12.
    /// </summary>
    internal sealed class LineDraft
    {
        public List<Glyph> Glyphs { get; }
        public List<Glyph> Real { get; }
        public PdfPoint Origin { get; }
        public double Right { get; }
        public PdfRect Box { get; }
        public double Size { get; }
        public string Text => string.Concat(Glyphs.Select(g => g.Scalar));
        public LineDraft(List<Glyph> glyphs)
        {
            Glyphs = glyphs;
            Real = glyphs.Where(g => !g.Generated).ToList();
            var visibles = Real.Where(g => !Rune.IsWhiteSpace(g.Scalar)).ToList();
            var basis = visibles.Count == 0 ? Real : visibles;
            Origin = basis.Count > 0 ? basis[0].Origin : PdfPoint.Zero;
            Right = basis.Count > 0 ? basis.Max(g => g.Box.MaxX) : Origin.X;
            Box = basis.Aggregate(PdfRect.Null, (box, g) => box.Union(g.Box));
            var sizes = Real.Select(g => g.Size).OrderBy(value => value).ToList();
            Size = sizes.Count == 0 ? 0 : sizes[sizes.Count / 2];
        }
        /// <summary>
        /// Unlike Origin, this is the first real glyph's origin, even when that glyph is
        /// whitespace.
        /// </summary>
        public double Start => Real.Count > 0 ? Real[0].Origin.X : Origin.X;
    }

    internal struct Glyph
    {
        public int Index;
        public Rune Scalar;
        public bool Generated;
        public PdfPoint Origin;
        public PdfRect Box;
        public double Size;
        public IntPtr Object;
        public string FontName;
        public int Flags;
        public int Weight;
        public Rgba Color;
        public float Angle;
        public bool MapError;
    }

    /// <summary>
    /// Returns false for combining or enclosing marks, anything above U+FFFF, and code points in
    /// the listed ranges. Empty text returns true.
    /// </summary>
    public static bool CanWrite(string text)
    {
        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark || rune.Value > 0xFFFF)
                return false;
            int code = rune.Value;
            if (code is >= 0x0590 and <= 0x109F or >= 0x1780 and <= 0x18AF
                or >= 0x1A00 and <= 0x1AAF or >= 0x1B00 and <= 0x1BFF
                or >= 0xA800 and <= 0xABFF or >= 0xFB1D and <= 0xFDFF
                or >= 0xFE70 and <= 0xFEFF)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Looks at the first six runes after leading whitespace. A bullet must be followed by
    /// whitespace. Otherwise, up to three ASCII digits, or one letter below U+0250 followed by ')',
    /// must be followed by ')' or '.', or their fullwidth forms, and then by whitespace or a rune
    /// above U+2E80. "12. Item" and "a) x" pass; "3.5 kg" fails, because '5' follows the dot.
    /// </summary>
    public static bool StartsListItem(string text)
    {
        var runes = text.TrimStart().EnumerateRunes().Take(6).ToList();
        if (runes.Count == 0) return false;
        var first = runes[0];
        if (ListMarks.EnumerateRunes().Contains(first)) return runes.Count > 1 && Rune.IsWhiteSpace(runes[1]);
        if (first.Value is >= 9312 and <= 9331 or >= 10102 and <= 10131) return true;
        bool digits = false;
        int index = 0;
        // Four digits stop the loop at index 3, where the next digit isn't a ')' or '.', so "1234.
        // x" is rejected.
        while (index < runes.Count && index < 3 && runes[index].Value is >= 48 and <= 57) { digits = true; index++; }
        if (!digits && index == 0 && runes.Count > 1 && Rune.IsLetter(first) && first.Value < 0x0250 && runes[1].Value == 41) index = 1;
        if (index == 0 || index >= runes.Count || runes[index].Value is not (41 or 46 or 0xFF09 or 0xFF0E)) return false;
        return index + 1 < runes.Count ? Rune.IsWhiteSpace(runes[index + 1]) || runes[index + 1].Value > 0x2E80 : false;
    }

    /// <summary>
    /// The range of the values, or 0 for an empty sequence.
    /// </summary>
    private static double Spread(IEnumerable<double> values)
    {
        var list = values.ToList();
        return list.Count == 0 ? 0 : list.Max() - list.Min();
    }

    /// <summary>
    /// Turns every line-break form into '\n' and tabs into spaces. For CR LF, the CR already
    /// becomes '\n', so the LF that follows is dropped.
    /// </summary>
    public static string PlainBreaks(string text)
    {
        var result = new StringBuilder(text.Length);
        char previous = '\0';
        foreach (char c in text)
        {
            switch (c)
            {
                case '\n' when previous == '\r':
                    break;
                case '\u000B':
                    result.Append('\n');
                    break;
                case '\u000C' or '\r' or '\u0085' or '\u2028' or '\u2029':
                    result.Append('\n');
                    break;
                case '\t':
                    result.Append(' ');
                    break;
                default:
                    result.Append(c);
                    break;
            }
            previous = c;
        }
        return result.ToString();
    }

    /// <summary>
    /// Wraps each '\n'-separated paragraph greedily, giving the first line of every paragraph
    /// firstWidth when it is set. Repeated spaces collapse because empty words are removed. Each
    /// paragraph's last line, including an empty paragraph's single line, is marked Hard. A 0.5
    /// margin absorbs rounding in measure.
    /// </summary>
    public static List<(string Text, bool Hard)> WrapLines(string text, double width, double? firstWidth, Func<string, double> measure)
    {
        var lines = new List<(string, bool)>();
        foreach (string original in text.Split('\n'))
        {
            string line = "";
            double room = (firstWidth ?? width) + 0.5;
            void Next()
            {
                lines.Add((line, false));
                line = "";
                room = width + 0.5;
            }
            foreach (string word in original.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (measure(candidate) <= room) { line = candidate; continue; }
                if (line.Length > 0) Next();
                if (measure(word) <= room)
                {
                    line = word;
                    continue;
                }
                // A word too wide for an empty line is broken between text elements, so combined
                // characters stay together.
                var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(word);
                while (enumerator.MoveNext())
                {
                    string element = enumerator.GetTextElement();
                    // The element is added even when it alone exceeds room, so a line is never
                    // left empty and the loop always advances.
                    if (line.Length > 0 && measure(line + element) > room) Next();
                    line += element;
                }
            }
            lines.Add((line, true));
        }
        return lines;
    }

    /// <summary>
    /// Drops whitespace and the two listed code points, so two texts can be compared regardless of
    /// spacing.
    /// </summary>
    public static string Squeezed(string text)
        => string.Concat(text.EnumerateRunes().Where(r => !Rune.IsWhiteSpace(r) && r.Value is not (2 or 0xFFFE)).Select(r => r.ToString()));

    /// <summary>
    /// Counts pixels whose first three bytes differ by more than 60 in total, skipping pixels
    /// inside any ignored rectangle, with edges included. Buffers of different sizes return
    /// int.MaxValue. For example, (10, 20, 30) against (40, 40, 40) sums to 60 and isn't counted.
    /// </summary>
    public static int DifferingPixels(PixelBuffer a, PixelBuffer b, IReadOnlyList<PdfRect> ignoring)
    {
        if (a.Width != b.Width || a.Height != b.Height) return int.MaxValue;
        int differences = 0;
        for (int y = 0; y < a.Height; y++)
        {
            var rows = ignoring.Where(r => y >= r.MinY && y <= r.MaxY).ToList();
            for (int x = 0; x < a.Width; x++)
            {
                if (rows.Any(r => x >= r.MinX && x <= r.MaxX)) continue;
                // Each pixel takes four bytes, and rows start Stride bytes apart.
                int i = y * a.Stride + x * 4;
                if (Math.Abs(a.Data[i] - b.Data[i]) + Math.Abs(a.Data[i + 1] - b.Data[i + 1]) + Math.Abs(a.Data[i + 2] - b.Data[i + 2]) > 60) differences++;
            }
        }
        return differences;
    }
}
