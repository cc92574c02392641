/*
 * Builds a PDF report of a document comparison and returns its bytes. Write first lays out
 * everything as lists of drawing records, one list per report page. It does this in two passes: a
 * numbered table of every change, then one page per row of compared pages that carries highlights.
 * Y values in those records run down from the top of the page. Render then replays the records
 * through Pdfium, flipping y and placing each source page as a form object, so every layout step
 * must finish before rendering starts. Fill and Ink give the shared colours, so a change's number,
 * swatch and highlight match across both passes.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Compare;

public static partial class ComparisonReport
{
    /// <summary>
    /// Page margin in points, used on all four sides in both layout passes.
    /// </summary>
    private const double Margin = 36;

    private static readonly Rgba Grey = new(0.42, 0.42, 0.45, 1);
    private static readonly Rgba Line = new(0.8, 0.8, 0.82, 1);

    /// <summary>
    /// Translucent highlight colour for a change kind; Changed and any other kind fall to the
    /// yellow default. The list swatch reuses it with alpha forced to 1.
    /// </summary>
    public static Rgba Fill(ChangeKind kind) => kind switch
    {
        ChangeKind.Added => new Rgba(0.2, 0.78, 0.35, 0.45),
        ChangeKind.Removed => new Rgba(1, 0.25, 0.2, 0.4),
        ChangeKind.Moved => new Rgba(0.1, 0.55, 1, 0.35),
        _ => new Rgba(1, 0.8, 0, 0.55),
    };

    /// <summary>
    /// Opaque, darker companion to Fill, used for kind labels, number chips and anchor carets.
    /// </summary>
    public static Rgba Ink(ChangeKind kind) => kind switch
    {
        ChangeKind.Added => new Rgba(0.1, 0.52, 0.22, 1),
        ChangeKind.Removed => new Rgba(0.8, 0.13, 0.11, 1),
        ChangeKind.Moved => new Rgba(0, 0.4, 0.8, 1),
        _ => new Rgba(0.66, 0.48, 0, 1),
    };

    public static byte[] Write(
        Comparison comparison,
        PdfDocument left,
        PdfDocument right,
        ReportTexts texts,
        FontLibrary fonts,
        PdfSize paper,
        IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        // The report is always landscape: whichever way the paper size is given, the longer side
        // becomes the width.
        var w = Math.Max(paper.Width, paper.Height);
        var h = Math.Min(paper.Width, paper.Height);
        // Fonts are chosen from every string the report can draw, so a fallback face is loaded
        // only when the Sans faces cannot cover that text.
        var layout = new Layout(w, h, ReportFonts.For(fonts, AllTexts(comparison, texts)));

        // Both passes append pages to the same layout, so the change table always comes before the
        // page pairs.
        ListPages(layout, comparison, texts);
        PagePairs(layout, comparison, left, right, texts);
        cancel.ThrowIfCancellationRequested();
        return Render(layout, left, right, progress, cancel);
    }

    /// <summary>
    /// Lists the strings whose characters must be renderable: fixed labels, both sides of each
    /// change, the digits and ellipsis, and page labels.
    /// </summary>
    private static IEnumerable<string> AllTexts(Comparison comparison, ReportTexts texts)
    {
        yield return texts.Title;
        yield return texts.LeftName;
        yield return texts.RightName;
        yield return texts.Changes;
        yield return texts.Summary;
        foreach (var kind in new[] { texts.Added, texts.Removed, texts.Changed, texts.Moved, texts.ChangedArea, texts.ScannedPage })
            yield return kind;
        yield return "0123456789… ";
        foreach (var change in comparison.Changes)
        {
            yield return change.Left.Text;
            yield return change.Right.Text;
        }
        // Only the first and the highest page label are sampled, on the view that other page
        // numbers use the same label text and digits.
        var pages = Math.Max(comparison.LeftPageCount, comparison.RightPageCount);
        yield return texts.Page(1);
        yield return texts.Page(Math.Max(1, pages));
    }

    private static void ListPages(Layout layout, Comparison comparison, ReportTexts texts)
    {
        var w = layout.Width;
        var h = layout.Height;
        double gutter = 24;
        double kindColumn = 104;
        const double textGutter = 12;
        // Two equal text columns share what is left after the margins, the number gutter, the kind
        // column and two gaps; for an 842-point width that is (842 - 72 - 24 - 104 - 24) / 2 =
        // 309.
        var sideColumn = (w - 2 * Margin - gutter - kindColumn - 2 * textGutter) / 2;
        var kindX = Margin + gutter;
        var leftX = kindX + kindColumn + textGutter;
        var rightX = leftX + sideColumn + textGutter;
        var page = layout.NewPage();
        var y = Margin;

        // Draws the column headings and a rule, advancing y by 22 in all; it runs on the first
        // page and again after each page break.
        void Head()
        {
            y += 12;
            page.Add(new TextOp(layout.Fit(texts.Changes, kindColumn, 9, true), kindX, y, 9, true, Rgba.Black));
            page.Add(new TextOp(layout.Fit(texts.LeftName, sideColumn, 9, true), leftX, y, 9, true, Rgba.Black));
            page.Add(new TextOp(layout.Fit(texts.RightName, sideColumn, 9, true), rightX, y, 9, true, Rgba.Black));
            y += 6;
            page.Add(new BoxOp(new PdfRect(Margin, y, w - 2 * Margin, 0.75), Line, null));
            y += 4;
        }

        // Lines for one side of a row: an optional grey page label, then the side's text wrapped
        // to at most six lines. Empty text adds no lines.
        List<(string Text, double Size, bool Bold, Rgba Color)> Cell(ChangeSide side)
        {
            var result = new List<(string Text, double Size, bool Bold, Rgba Color)>();
            if (side.Page is { } folio) result.Add((texts.Page(folio + 1), 7.5, false, Grey));
            if (side.Text.Length > 0)
                foreach (var text in layout.Wrap(side.Text, sideColumn, 9, false, 6)) result.Add((text, 9, false, Rgba.Black));
            return result;
        }

        // The title may take up to three 16-point lines, each advancing 18 points.
        foreach (var title in layout.Wrap(texts.Title, w - 2 * Margin, 16, true, 3))
        {
            y += 18;
            page.Add(new TextOp(title, Margin, y, 16, true, Rgba.Black));
        }
        y += 18;
        page.Add(new TextOp(layout.Fit(texts.Summary, w - 2 * Margin, 10.5, false), Margin, y, 10.5, false, Grey));
        y += 18;
        // With no changes the report gets only the title and summary, with no table heading.
        if (comparison.Changes.Count == 0) return;
        Head();

        for (var index = 0; index < comparison.Changes.Count; index++)
        {
            var change = comparison.Changes[index];
            var kind = new List<(string Text, double Size, bool Bold, Rgba Color)>
            {
                (layout.Fit(texts.Kind(change), kindColumn - 14, 9, true), 9, true, Ink(change.Kind)),
            };
            if (change.IsVisual)
                foreach (var line in layout.Wrap(texts.ScannedPage, kindColumn, 7.5, false, 3)) kind.Add((line, 7.5, false, Grey));
            // For an Added change with no left marks, the left cell is rebuilt from the anchor
            // alone, so the left side's text is not shown; the right side of a Removed change is
            // treated the same way.
            var before = change.Left.Marks.Count > 0 || change.Kind != ChangeKind.Added
                ? Cell(change.Left) : Cell(new() { Anchor = change.Left.Anchor });
            var after = change.Right.Marks.Count > 0 || change.Kind != ChangeKind.Removed
                ? Cell(change.Right) : Cell(new() { Anchor = change.Right.Anchor });
            // Row height is the tallest column plus 8; e.g. one 9-point kind line (12) beside a
            // 7.5-point page label and two text lines (10.5 + 24) gives 34.5 + 8 = 42.5.
            var height = Math.Max(Height(kind), Math.Max(Height(before), Height(after))) + 8;
            // A row that would cross the bottom margin starts a new page with repeated headings; a
            // row taller than a whole page is still placed there.
            if (y + height > h - Margin)
            {
                page = layout.NewPage();
                y = Margin;
                Head();
            }
            var top = y + 4;
            page.Add(new TextOp((index + 1).ToString(CultureInfo.InvariantCulture), Margin, top + 9, 9, false, Grey));
            // An 8-point swatch in the change's fill colour at full opacity, so it matches the
            // highlights on the page-pair pages.
            page.Add(new BoxOp(new PdfRect(kindX, top + 1.5, 8, 8), Fill(change.Kind) with { Alpha = 1 }, null, 0.75));
            double kindY = top;
            for (var line = 0; line < kind.Count; line++)
            {
                var (text, size, bold, color) = kind[line];
                kindY += size + 3;
                // The first kind line sits 14 points right of the swatch and 2 points lower; later
                // lines, such as the scanned-page note, start at the column edge.
                page.Add(new TextOp(text, kindX + (line == 0 ? 14 : 0), kindY - 3 + (line == 0 ? 2 : 0), size, bold, color));
            }
            foreach (var (lines, x) in new[] { (before, leftX), (after, rightX) })
            {
                var lineY = top;
                foreach (var (text, size, bold, color) in lines)
                {
                    lineY += size + 3;
                    page.Add(new TextOp(text, x, lineY - 1, size, bold, color));
                }
            }
            y += height;
            page.Add(new BoxOp(new PdfRect(Margin, y, w - 2 * Margin, 0.5), Line, null));
        }
    }

    /// <summary>
    /// Emits one page for each comparison row that holds at least one change mark, showing the left
    /// and right pages side by side with highlights.
    /// </summary>
    private static void PagePairs(Layout layout, Comparison comparison, PdfDocument left, PdfDocument right, ReportTexts texts)
    {
        var w = layout.Width;
        var h = layout.Height;
        // leftRows maps a left page to its row index, and rightRows maps a right page to its row index.
        var leftRows = new Dictionary<int, int>();
        var rightRows = new Dictionary<int, int>();
        for (var i = 0; i < comparison.Rows.Count; i++)
        {
            var row = comparison.Rows[i];
            if (row.Left is { } l) leftRows[l] = i;
            if (row.Right is { } r) rightRows[r] = i;
        }
        // A sorted set removes duplicate rows and keeps them in row order. Anchors without marks
        // do not select a row.
        var rowIndexes = new SortedSet<int>();
        foreach (var change in comparison.Changes)
        {
            foreach (var mark in change.Left.Marks) if (leftRows.TryGetValue(mark.Page, out var n)) rowIndexes.Add(n);
            foreach (var mark in change.Right.Marks) if (rightRows.TryGetValue(mark.Page, out var n)) rowIndexes.Add(n);
        }

        // Two equal panes with an 18-point gap; panes start 60 points down, leaving room for the
        // headings drawn at y 46.
        var each = (w - 2 * Margin - 18) / 2;
        const double top = 60;
        var pageHeight = h - Margin - top;
        foreach (var rowIndex in rowIndexes)
        {
            var content = layout.NewPage();
            var row = comparison.Rows[rowIndex];
            var sizes = new Dictionary<CompareSide, PdfSize>();
            if (row.Left is { } leftPage) sizes[CompareSide.Left] = left.DisplaySize(leftPage);
            if (row.Right is { } rightPage) sizes[CompareSide.Right] = right.DisplaySize(rightPage);
            foreach (var side in new[] { CompareSide.Left, CompareSide.Right })
            {
                var x = side == CompareSide.Left ? Margin : Margin + each + 18;
                var title = side == CompareSide.Left ? texts.LeftName : texts.RightName;
                var source = row.Page(side);
                var folio = source is { } f ? texts.Page(f + 1) : "";
                // Room is kept for the page label plus 10 points; the title is fitted into the
                // rest and the label is placed so that it ends at the pane's right edge.
                var width = folio.Length == 0 ? 0 : layout.Fonts.Width(folio, 9, false) + 10;
                content.Add(new TextOp(layout.Fit(title, each - width, 10, true), x, 46, 10, true, Rgba.Black));
                if (folio.Length > 0)
                    content.Add(new TextOp(folio, x + each - width + 10, 46, 9, false, Grey));

                // A side with no page borrows the other side's size, so its empty placeholder has
                // the same shape. If neither side has a positive size, the pane gets only its
                // heading.
                if ((sizes.TryGetValue(side, out var size) ? size : sizes.Values.FirstOrDefault()) is not
                    { Width: > 0, Height: > 0 } pageSize)
                    continue;
                // Uniform scale to fit the pane; e.g. 595 x 842 into 376 x 499 gives min(0.632,
                // 0.593) = 0.593, a 352.6-wide view centred with 11.7 points on each side.
                var scale = Math.Min(each / pageSize.Width, pageHeight / pageSize.Height);
                var px = x + (each - pageSize.Width * scale) / 2;
                var view = new PdfRect(px, top, pageSize.Width * scale, pageSize.Height * scale);
                // A missing page is shown as a dashed frame of the borrowed size.
                if (source is not { } sourcePage) { content.Add(new BoxOp(view, null, Line, 1, true)); continue; }
                content.Add(new SourcePageOp(side, sourcePage, px, top, scale));
                if ((side == CompareSide.Left ? left : right).Geometry(sourcePage) is not { } geometry) continue;
                PdfRect Map(PdfRect pageRect)
                {
                    var r = geometry.ToDisplay(pageRect);
                    return new PdfRect(px + r.X * scale, top + r.Y * scale, r.Width * scale, r.Height * scale);
                }
                var marks = new List<(string Text, PdfRect Rect, ChangeKind Kind)>();
                // Moved changes are ordered first so their fills lie under the other kinds. The
                // original index is kept so chip numbers match the numbering in the change table.
                foreach (var (change, index) in comparison.Changes.Select((change, index) => (change, index))
                    .OrderBy(item => item.change.Kind == ChangeKind.Moved ? 0 : 1))
                {
                    var changeSide = change.Side(side);
                    var first = true;
                    foreach (var mark in changeSide.Marks.Where(mark => mark.Page == sourcePage))
                    {
                        var rect = Map(mark.Rect).Inset(-0.5, -0.5);
                        content.Add(new BoxOp(rect, Fill(change.Kind), null, 0.75, false, true));
                        // Only the first mark of each change on this page gets a number chip.
                        if (first) marks.Add(((index + 1).ToString(CultureInfo.InvariantCulture), rect, change.Kind));
                        first = false;
                    }
                    // A side with no marks but an anchor on this page is shown as a thin vertical
                    // caret at the anchor's left edge, at least 6 points tall.
                    if (changeSide.Marks.Count == 0 && changeSide.Anchor is { } anchor && anchor.Page == sourcePage)
                    {
                        var rect = Map(anchor.Rect);
                        content.Add(new BoxOp(new PdfRect(rect.X - 0.75, rect.Y - 1, 1.5, Math.Max(rect.Height, 4) + 2), Ink(change.Kind), null, 0.75));
                    }
                }
                // The frame is drawn after the fills, and the chips after the frame, so chips stay
                // on top.
                content.Add(new BoxOp(view, null, Line));
                foreach (var (text, rect, kind) in marks)
                {
                    var chipWidth = layout.Fonts.Width(text, 6.5, true) + 3;
                    // The chip sits just left of and above the mark, but is clamped so it never
                    // starts outside the page view's left or top edge.
                    var chip = new PdfRect(Math.Max(view.MinX, rect.MinX - chipWidth - 1), Math.Max(view.MinY, rect.MinY - 1), chipWidth, 8);
                    content.Add(new BoxOp(chip, Ink(kind), null, 0.75));
                    content.Add(new TextOp(text, chip.X + 1.5, chip.Y + 6.3, 6.5, true, Rgba.White));
                }
            }
        }
    }

    /// <summary>
    /// Uses the same size + 3 line advance as the drawing loops, so measured and drawn rows agree.
    /// </summary>
    internal static double Height(List<(string Text, double Size, bool Bold, Rgba Color)> lines) =>
        lines.Sum(line => line.Size + 3);

    /// <summary>
    /// Drawing records in layout coordinates: positions in points with y measured down from the
    /// page top. A TextOp's Y is its baseline.
    /// </summary>
    private abstract record Op;
    private sealed record TextOp(string Text, double X, double Y, double Size, bool Bold, Rgba Color) : Op;
    private sealed record BoxOp(PdfRect Rect, Rgba? Fill, Rgba? Stroke, double Width = 0.75, bool Dashed = false, bool Multiply = false) : Op;
    private sealed record SourcePageOp(CompareSide Side, int Page, double X, double Y, double Scale) : Op;

    /// <summary>
    /// Fonts used by the report itself.  The text that will actually be
    /// written is checked against the faces rather than assuming that the
    /// report language has a matching script face.
    /// </summary>
    internal sealed class ReportFonts
    {
        private readonly FontFace? _regular, _bold, _fallback;

        private ReportFonts(FontFace? regular, FontFace? bold, FontFace? fallback)
        {
            _regular = regular;
            _bold = bold;
            _fallback = fallback;
        }

        /// <summary>
        /// Loads the regular and bold Sans faces. If any text fails to be covered by either face,
        /// or a face is missing, it asks the library's fallback loader for a face covering all of
        /// that text plus digits and the ellipsis.
        /// </summary>
        public static ReportFonts For(FontLibrary fonts, IEnumerable<string> texts)
        {
            var regularData = fonts.Data(new FontLibrary.Style(FontLibrary.Family.Sans));
            var regular = regularData is null ? null : FontFace.Load(regularData);
            var boldData = fonts.Data(new FontLibrary.Style(FontLibrary.Family.Sans, true));
            var bold = boldData is null ? null : FontFace.Load(boldData);
            var missing = texts.Select(Writable).Where(text => text.Length > 0
                && ((regular?.Covers(text) ?? false) == false || (bold?.Covers(text) ?? false) == false)).ToList();
            FontFace? fallback = null;
            if (missing.Count > 0 && fonts.Fallback is { } load
                && load(string.Concat(missing) + "0123456789 …", new FontLibrary.Style(FontLibrary.Family.Sans)) is { } data)
                fallback = FontFace.Load(data);
            return new ReportFonts(regular, bold, fallback);
        }

        /// <summary>
        /// Picks the bold face (or regular if there is no bold) when it covers the text, else a
        /// covering fallback. If nothing covers it, it returns the primary face, or the fallback
        /// when no primary exists, or null.
        /// </summary>
        public FontFace? Face(string text, bool bold)
        {
            text = Writable(text);
            var face = bold ? _bold ?? _regular : _regular;
            if (face is not null && face.Covers(text)) return face;
            return _fallback is { } fallback && fallback.Covers(text) ? fallback : face ?? _fallback;
        }

        public double Width(string text, double size, bool bold)
        {
            var face = Face(text, bold);
            // With no face at all, width is estimated at 0.55 × size per character.
            return face is null ? Writable(text).Length * size * 0.55 : face.Width(Writable(text), size);
        }

        /// <summary>
        /// Replaces control characters and runes beyond the Basic Multilingual Plane with a space;
        /// a surrogate pair becomes a single space.
        /// </summary>
        public static string Writable(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (var rune in text.EnumerateRunes())
                builder.Append(rune.Value is >= 32 and <= 0xffff ? (char)rune.Value : ' ');
            return builder.ToString();
        }
    }

    /// <summary>
    /// Holds the page size, fonts and the growing list of pages; every NewPage call appends a page
    /// that later ops are added to.
    /// </summary>
    private sealed class Layout(double width, double height, ReportFonts fonts)
    {
        public double Width { get; } = width;
        public double Height { get; } = height;
        public ReportFonts Fonts { get; } = fonts;
        public List<List<Op>> Pages { get; } = new();

        public List<Op> NewPage()
        {
            var page = new List<Op>();
            Pages.Add(page);
            return page;
        }

        /// <summary>
        /// Wraps each newline-separated paragraph by whole pieces, breaking a piece that does not
        /// fit character by character. Empty paragraphs yield empty lines. Output beyond maxLines
        /// is dropped and the last kept line is shortened until it fits with an ellipsis.
        /// </summary>
        public List<string> Wrap(string text, double room, double size, bool bold, int maxLines)
        {
            var result = new List<string>();
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                var current = new StringBuilder();
                foreach (var part in Pieces(paragraph))
                {
                    var next = current + part;
                    // Widths are measured without trailing spaces, so a piece that ends at the
                    // line edge still fits; a piece that fits an empty line on its own is kept
                    // whole.
                    if (Fonts.Width(next.TrimEnd(), size, bold) <= room || (current.Length == 0 && Fonts.Width(part.TrimEnd(), size, bold) <= room))
                    {
                        current.Append(part);
                        continue;
                    }
                    if (current.Length > 0) { result.Add(current.ToString().TrimEnd()); current.Clear(); }
                    // Here the line is empty and the piece is too wide, so it is split before
                    // whichever character would overflow; these lines are not trimmed.
                    foreach (var character in part.TrimStart())
                    {
                        if (current.Length > 0 && Fonts.Width(current + character.ToString(), size, bold) > room)
                        { result.Add(current.ToString()); current.Clear(); }
                        current.Append(character);
                    }
                }
                result.Add(current.ToString().TrimEnd());
            }
            if (result.Count > maxLines)
            {
                result.RemoveRange(maxLines, result.Count - maxLines);
                var last = result[^1];
                while (last.Length > 0 && Fonts.Width(last + "…", size, bold) > room) last = last[..^1];
                result[^1] = last.TrimEnd() + "…";
            }
            return result;
        }

        /// <summary>
        /// Splits text into words that keep their trailing space, with each ideograph as its own
        /// piece so that such text can break between any two ideographs.
        /// </summary>
        private static IEnumerable<string> Pieces(string text)
        {
            var piece = new StringBuilder();
            foreach (var character in text)
            {
                if (PageWords.IsIdeograph(character))
                {
                    if (piece.Length > 0) yield return piece.ToString();
                    piece.Clear();
                    yield return character.ToString();
                    continue;
                }
                piece.Append(character);
                if (character == ' ') { yield return piece.ToString(); piece.Clear(); }
            }
            if (piece.Length > 0) yield return piece.ToString();
        }

        /// <summary>
        /// One line only: longer text ends in an ellipsis, and text after the first newline is
        /// dropped.
        /// </summary>
        public string Fit(string text, double room, double size, bool bold) =>
            Wrap(text, room, size, bold, 1).FirstOrDefault() ?? "";
    }

    private static byte[] Render(Layout layout, PdfDocument left, PdfDocument right, IProgress<double>? progress, CancellationToken cancel)
    {
        using var report = new PdfDocument();
        var h = layout.Height;
        // Gathers, per face, all text that will be drawn with it, and hands this to DrawPages;
        // text with no face is not gathered.
        var uses = new Dictionary<FontFace, StringBuilder>();
        foreach (var text in layout.Pages.SelectMany(page => page).OfType<TextOp>())
        {
            var face = layout.Fonts.Face(text.Text, text.Bold);
            if (face is null) continue;
            if (!uses.TryGetValue(face, out var chars)) uses[face] = chars = new StringBuilder();
            chars.Append(text.Text);
        }
        // Drawing runs inside Pdfium.Run; PagesChanged is called on the report only after it
        // returns.
        Pdfium.Pdfium.Run(() => DrawPages(report, layout, h, uses, left, right, progress, cancel));
        report.PagesChanged();
        return report.Data(false, true);
    }

    private static void AddText(PdfDocument report, nint page, TextOp text, nint font, double pageHeight)
    {
        if (text.Text.Length == 0) return;
        // A loaded font handle is used when given; otherwise the standard Helvetica or
        // Helvetica-Bold is used by name.
        var handle = font != 0
            ? Native.FPDFPageObj_CreateTextObj(report.Handle, font, (float)text.Size)
            : Native.FPDFPageObj_NewTextObj(report.Handle, text.Bold ? "Helvetica-Bold" : "Helvetica", (float)text.Size);
        if (handle is 0) return;
        Native.FPDFText_SetText(handle, ReportFonts.Writable(text.Text));
        var (red, green, blue, alpha) = text.Color.Bytes;
        Native.FPDFPageObj_SetFillColor(handle, red, green, blue, alpha);
        // Pure translation to the baseline; PDF y grows upward, so the top-down layout y is
        // flipped against the page height.
        Native.FPDFPageObj_Transform(handle, 1, 0, 0, 1, text.X, pageHeight - text.Y);
        Native.FPDFPage_InsertObject(page, handle);
    }

    /// <summary>
    /// Places a source page as a form object. The transform comes from mapping the points (0,0),
    /// (1,0) and (0,1) through the page geometry, the scale and the y flip; their differences give
    /// the linear part and the mapped origin gives the offset. This keeps any rotation the geometry
    /// applies.
    /// </summary>
    private static void AddSourcePage(PdfDocument report, nint page, SourcePageOp source, PdfDocument document, double pageHeight)
    {
        if (document.Geometry(source.Page) is not { } geometry) return;
        PdfPoint Map(PdfPoint p)
        {
            var q = geometry.ToDisplay(p);
            return new PdfPoint(source.X + q.X * source.Scale, pageHeight - (source.Y + q.Y * source.Scale));
        }
        var xobject = Native.FPDF_NewXObjectFromPage(report.Handle, document.Handle, source.Page);
        if (xobject is 0) return;
        var form = Native.FPDF_NewFormObjectFromXObject(xobject);
        // The XObject is closed once the form object has been made from it; if either step returns
        // 0 the page is skipped.
        Native.FPDF_CloseXObject(xobject);
        if (form is 0) return;
        var origin = Map(new PdfPoint(0, 0));
        var horizontal = Map(new PdfPoint(1, 0));
        var vertical = Map(new PdfPoint(0, 1));
        Native.FPDFPageObj_Transform(form,
            horizontal.X - origin.X,
            horizontal.Y - origin.Y,
            vertical.X - origin.X,
            vertical.Y - origin.Y,
            origin.X,
            origin.Y);
        Native.FPDFPage_InsertObject(page, form);
    }
}
