namespace ObreVia.Engine.Compare;

/// <summary>
/// The two canvases as ONE vertical scroll: each compared row reserves a band as tall as
/// its taller page and the pages are placed side by side inside it, so every row holds the SAME
/// source content on both sides and a fold or an insertion never shifts the pairing. The frames
/// live here, per side and row — the views clip to [0,size] so neither side ever paints the other.
/// Sizes are published sizes (rotation applied), in points; frames are UNSCALED so one layout serves
/// every zoom. It IS the test seam for scroll-sync, follow and auto-reveal.
/// </summary>
public sealed class CompareLayout
{
    public const double Margin = 24, Gap = 16;

    readonly List<RowFrame> _rows = [];
    readonly Dictionary<int, PdfRect> _left = [], _right = [];
    readonly Dictionary<int, int> _leftRow = [], _rightRow = [];
    readonly IReadOnlyList<PdfSize> _leftSizes, _rightSizes;

    public CompareLayout(IReadOnlyList<PageRow> rows, IReadOnlyList<PdfSize> leftSizes,
        IReadOnlyList<PdfSize> rightSizes)
    {
        _leftSizes = leftSizes; _rightSizes = rightSizes;
        var widestLeft = leftSizes.Count > 0 ? leftSizes.Max(size => size.Width) : 0;
        var widestRight = rightSizes.Count > 0 ? rightSizes.Max(size => size.Width) : 0;
        // A side with no positive page width borrows the other side's widest; with neither, both
        // fall back to 612.
        if (widestLeft <= 0) widestLeft = widestRight > 0 ? widestRight : 612;
        if (widestRight <= 0) widestRight = widestLeft;
        // Each side is as wide as its widest page + two margins, so neither centres inside the
        // other's pages (the canvases show DIFFERENT sizes).
        LeftWidth = widestLeft + Margin * 2;
        RightWidth = widestRight + Margin * 2;

        var top = Margin;
        foreach (var row in rows)
        {
            // A page index past the size list counts as absent on that side.
            var leftSize = row.Left is { } l && l < leftSizes.Count ? leftSizes[l] : PdfSize.Zero;
            var rightSize = row.Right is { } r && r < rightSizes.Count ? rightSizes[r] : PdfSize.Zero;
            var band = Math.Max(leftSize.Height, rightSize.Height);
            // A row with no positive height on either side (both pages absent, out of range or
            // zero-sized) gets no band at all, so row indices here can be lower than in the input
            // list.
            if (band <= 0) continue;
            var index = _rows.Count;
            _rows.Add(new(index, top, band,
                leftSize.Height > 0 ? row.Left : null,
                rightSize.Height > 0 ? row.Right : null));
            if (leftSize.Height > 0 && row.Left is { } leftIndex)
            {
                // Centred in its side's lane: widest 612 and a 500-wide page give X = 24 + 56 =
                // 80.
                _left[leftIndex] = new PdfRect(Margin + (widestLeft - leftSize.Width) / 2, top,
                    leftSize.Width, leftSize.Height);
                _leftRow[leftIndex] = index;
            }
            if (rightSize.Height > 0 && row.Right is { } rightIndex)
            {
                _right[rightIndex] = new PdfRect(Margin + (widestRight - rightSize.Width) / 2, top,
                    rightSize.Width, rightSize.Height);
                _rightRow[rightIndex] = index;
            }
            top += band + Gap;
        }
        // One 792-high row: top ends at 24 + 792 + 16 = 832, so Height = 832 − 16 + 24 = 840. An
        // empty layout still reports 600.
        Height = _rows.Count == 0 ? 600 : top - Gap + Margin;
    }

    public IReadOnlyList<RowFrame> Rows => _rows;
    public double Height { get; }
    public PdfRect? Frame(CompareSide side, int page) =>
        (side == CompareSide.Left ? _left : _right).TryGetValue(page, out var rect) ? rect : null;

    public int? RowOf(CompareSide side, int page) =>
        (side == CompareSide.Left ? _leftRow : _rightRow).TryGetValue(page, out var row) ? row : null;

    /// <summary>
    /// The dashed placeholder for a row's missing side: the OTHER side's page size in that row, in the
    /// row's centred lane. Null when the side HAS a page in that row.
    /// </summary>
    public PdfRect? Placeholder(CompareSide side, RowFrame row)
    {
        if ((side == CompareSide.Left ? row.Left : row.Right) is not null) return null;
        var (index, sizes) = side == CompareSide.Left
            ? (row.Right, _rightSizes) : (row.Left, _leftSizes);
        if (index is not { } i || i >= sizes.Count) return null;
        var size = sizes[i];
        var width = Width(side) - Margin * 2;
        // A page wider than this side's lane starts at the margin instead of a negative offset.
        return new PdfRect(Margin + Math.Max(0, (width - size.Width) / 2), row.Top, size.Width, size.Height);
    }

    /// <summary>
    /// The rows intersecting a viewport band — binary search over the sorted bands, because a real
    /// document has hundreds and the canvases ask once per frame.
    /// </summary>
    public IEnumerable<RowFrame> RowsBetween(double top, double bottom)
    {
        var lo = 0; var hi = _rows.Count - 1; var first = _rows.Count;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            // Finds the first row whose bottom reaches the band's top; valid because the
            // constructor adds rows with strictly increasing Top.
            if (_rows[mid].Top + _rows[mid].Height >= top) { first = mid; hi = mid - 1; } else { lo = mid + 1; }
        }
        for (var i = first; i < _rows.Count && _rows[i].Top <= bottom; i++) yield return _rows[i];
    }

    /// <summary>
    /// The UNSCALED display rect a view draws its link rects / overlays in for a page — the frame
    /// reads the same everywhere, no local offset rebuild per view.
    /// </summary>
    public PdfRect? Place(CompareSide side, int page, PdfRect display) =>
        Frame(side, page) is { } frame ? display.Offset(frame.X, frame.Y) : null;

    /// <summary>
    /// Auto-reveal after step/follow/find: if the affected area does not fit the viewport,
    /// the scroll lands so the SOURCE part (default right canvas side) is visible.
    /// </summary>
    public double Reveal(PdfRect? left, PdfRect? right, double viewport, double current,
        CompareSide first = CompareSide.Right)
    {
        var rects = new[] { left, right }.OfType<PdfRect>().Where(rect => !rect.IsNull).ToList();
        if (rects.Count == 0) return Clamp(current, viewport);
        var top = rects.Min(rect => rect.MinY);
        var bottom = rects.Max(rect => rect.MaxY);
        // Already fully visible with a margin to spare: keep the current offset.
        if (top - Margin >= current && bottom + Margin <= current + viewport) return Clamp(current, viewport);
        // If the whole area plus a margin on each side fits, centre it; otherwise put the
        // preferred side's top a third of the way down the viewport, falling back to the other
        // side when that one is null.
        double target = bottom - top + Margin * 2 <= viewport
            ? (top + bottom) / 2 - viewport / 2
            : (first == CompareSide.Right ? right ?? left : left ?? right)!.Value.MinY - viewport / 3;
        return Clamp(target, viewport);
    }

    /// <summary>
    /// Horizontal reveal for a step/follow that lands on a page WIDER than the viewport: centre the
    /// affected area, the same way Reveal corrects the vertical axis.
    /// </summary>
    public double RevealAcross(CompareSide side, PdfRect? area, double viewport, double current)
    {
        // The SIDE's own width: a 1000pt-wide right canvas is scrollable for a page the /1 canvas
        // would consider "fits".
        double maximum = Math.Max(0, Width(side) - viewport);
        if (area is not { } rect || rect.IsNull) return Math.Clamp(current, 0, maximum);
        if (rect.MinX - Gap >= current && rect.MaxX + Gap <= current + viewport) return Math.Clamp(current, 0, maximum);
        // Put the affected area in the middle when it fits; otherwise start it one gap in.
        var target = rect.Width + Gap * 2 <= viewport ? rect.MidX - viewport / 2 : rect.MinX - Gap;
        return Math.Clamp(target, 0, maximum);
    }

    /// <summary>
    /// Math.Clamp throws when max is below min; the Math.Max floor makes a document shorter than
    /// the viewport pin every offset to 0.
    /// </summary>
    public double Clamp(double offset, double viewport) =>
        Math.Clamp(offset, 0, Math.Max(0, Height - viewport));

    /// <summary>Follow-scroll: the other canvas moves by the SAME amount, clamped to its own range.</summary>
    public double Follow(double offset, double otherViewport) => Clamp(offset, otherViewport);

    /// <summary>The row under a scroll offset (for follow: where the other canvas belongs).</summary>
    public RowFrame? RowAt(double y) =>
        _rows.Count == 0 ? null
        : RowsBetween(y, y).FirstOrDefault()
          ?? (y < _rows[0].Top ? _rows[0] : RowsBetween(y, double.MaxValue).FirstOrDefault() ?? _rows[^1]);

    public double Width(CompareSide side) => side == CompareSide.Left ? LeftWidth : RightWidth;
    public double LeftWidth { get; }
    public double RightWidth { get; }

    public sealed record RowFrame(int Index, double Top, double Height, int? Left, int? Right)
    {
        public int? Page(CompareSide side) => side == CompareSide.Left ? Left : Right;
    }
}
