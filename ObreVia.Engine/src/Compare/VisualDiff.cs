using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Compare;

/// <summary>
/// The differences a comparison shows as pixels: whatever was drawn, removed or changed on a page,
/// once what only shifted has been lined up again.
/// </summary>
/// <remarks>
/// <para>
/// It renders both pages and looks for places they differ. A pixel counts only where it falls
/// outside the range the other page shows around the same place, so anti-aliasing and a stroke a
/// pixel off are not reported.
/// </para>
/// <para>
/// The pages are aligned first, otherwise one page drawn a few points lower shows up as every line
/// on it being changed. Aligning twice, coarse and then at full size, finds the offset without
/// searching the whole page at full size.
/// </para>
/// </remarks>
public static class VisualDiff
{
    /// <summary>
    /// How different two pixels have to be before they count at all.
    /// </summary>
    public const int PixelTolerance = 56;

    /// <summary>
    /// The grid a region is found on, in rendered pixels, so what is kept is a place something
    /// changed, not each letter of it.
    /// </summary>
    public const int Tile = 10;

    /// <summary>
    /// How many differing pixels make a cell worth keeping.
    /// </summary>
    public const int TilePixels = 4;

    /// <summary>
    /// How many cells a region has to span. One cell on its own is most often an antialiasing
    /// artefact; a real change is larger than that.
    /// </summary>
    public const int MinTiles = 2;

    /// <summary>The areas that differ, in left-page points and right-page points.</summary>
    public static List<(PdfRect Left, PdfRect Right)> Compare(PdfDocument left, int leftPage, PdfDocument right,
        int rightPage, CancellationToken cancel = default)
    {
        PdfSize leftSize = left.DisplaySize(leftPage);
        PdfSize rightSize = right.DisplaySize(rightPage);
        // The longest side of either page sets one scale for both, so their pixels compare one to
        // one.
        double fit = Math.Max(Math.Max(leftSize.Width, leftSize.Height), Math.Max(rightSize.Width, rightSize.Height));
        // A page with no size gives no regions rather than a division by zero below.
        if (fit <= 0)
            return new List<(PdfRect, PdfRect)>();
        // At most 1.25 pixels a point, and no more than 1100 pixels on the longer side.
        double scale = Math.Min(1.25, 1100.0 / fit);
        // Example: an 842-point page gives 1100 / 842 ≈ 1.31, so 1.25 applies; a 1684-point page
        // gives about 0.65.
        Gray? leftGray = Gray.Of(left.Render(leftPage, new PdfRect(0, 0, leftSize.Width, leftSize.Height), scale));
        Gray? rightGray = Gray.Of(right.Render(rightPage, new PdfRect(0, 0, rightSize.Width, rightSize.Height), scale));
        // A page that did not render gives no regions rather than an error.
        if (leftGray == null || rightGray == null)
            return new List<(PdfRect, PdfRect)>();

        var regions = new List<(PdfRect Left, PdfRect Right)>();
        foreach ((Area area, int shiftX, int shiftY) in Areas(leftGray, rightGray, cancel))
        {
            // Pixels to points, and the right page's reading to its own coordinates.
            PdfRect leftRect = new(area.X / scale, area.Y / scale, area.Width / scale, area.Height / scale);
            // The right rect is the left one moved by the offset, so both have the same size in
            // points.
            PdfRect rightRect = leftRect.Offset(shiftX / scale, shiftY / scale);
            // Clipped because the two-pixel margin and the grid spread can reach past either
            // page's edge.
            regions.Add((Clip(leftRect, leftSize), Clip(rightRect, rightSize)));
        }
        return regions;
    }

    private static PdfRect Clip(PdfRect area, PdfSize page) => area.Intersection(new PdfRect(0, 0, page.Width, page.Height));

    /// <summary>The differing areas, in rendered pixels, with how far right was set back to line up with left.</summary>
    internal static List<(Area Area, int ShiftX, int ShiftY)> Areas(Gray left, Gray right, CancellationToken cancel = default)
    {
        // Both the alignment and the ranges work on the blurred pictures.
        left = left.Blurred();
        right = right.Blurred();
        cancel.ThrowIfCancellationRequested();
        (int shiftX, int shiftY) = Offset(left, right);
        cancel.ThrowIfCancellationRequested();

        // The darkest and lightest of each pixel's neighbourhood: a pixel of the other page within
        // that range is not counted.
        var (leftMin, leftMax) = left.Range();
        var (rightMin, rightMax) = right.Range();

        // The grid covers both pages, the right one as set back by the offset.
        int gridLeft = Math.Min(0, -shiftX);
        int gridTop = Math.Min(0, -shiftY);
        int gridRight = Math.Max(left.Width, right.Width - shiftX);
        int gridBottom = Math.Max(left.Height, right.Height - shiftY);

        // Differing pixels, counted per cell.
        int columns = (gridRight - gridLeft + Tile - 1) / Tile;
        int rows = (gridBottom - gridTop + Tile - 1) / Tile;
        var counts = new int[columns * rows];
        for (int y = gridTop; y < gridBottom; y++)
        {
            // Cancellation is checked once every 64 rows, not per pixel.
            if ((y & 63) == 0)
                cancel.ThrowIfCancellationRequested();
            // Subtracting the spread puts a negative y in cell row zero.
            int rowBase = (y - gridTop) / Tile * columns;
            for (int x = gridLeft; x < gridRight; x++)
            {
                int leftPixel = left.At(x, y), rightPixel = right.At(x + shiftX, y + shiftY);
                // How far each page's pixel falls outside the range the other page shows around it:
                // a stroke moved by a pixel stays within it, a change does not.
                int leftBeyond = leftPixel < rightMin.At(x + shiftX, y + shiftY) ? rightMin.At(x + shiftX, y + shiftY) - leftPixel : leftPixel > rightMax.At(x + shiftX, y + shiftY) ? leftPixel - rightMax.At(x + shiftX, y + shiftY) : 0;
                int rightBeyond = rightPixel < leftMin.At(x, y) ? leftMin.At(x, y) - rightPixel : rightPixel > leftMax.At(x, y) ? rightPixel - leftMax.At(x, y) : 0;
                // Either page's pixel falling outside the other's range counts, so ink added and
                // ink removed are both found.
                if (Math.Max(leftBeyond, rightBeyond) > PixelTolerance)
                    counts[rowBase + (x - gridLeft) / Tile]++;
            }
        }

        // Cells with enough differing pixels are joined into components, and each component is
        // reported once: a changed paragraph is one area.
        var significant = new bool[counts.Length];
        for (int i = 0; i < counts.Length; i++)
            significant[i] = counts[i] >= TilePixels;
        var visited = new bool[counts.Length];
        var areas = new List<(Area, int, int)>();
        var queue = new Queue<int>();
        // Breadth-first flood over significant cells; a cell is marked visited when queued, so
        // none is counted twice.
        for (int start = 0; start < significant.Length; start++)
        {
            if (!significant[start] || visited[start])
                continue;
            int minColumn = int.MaxValue, maxColumn = -1, minRow = int.MaxValue, maxRow = -1, cells = 0;
            visited[start] = true;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                cells++;
                int cx = cell % columns, cy = cell / columns;
                minColumn = Math.Min(minColumn, cx); maxColumn = Math.Max(maxColumn, cx);
                minRow = Math.Min(minRow, cy); maxRow = Math.Max(maxRow, cy);
                // Two cells either way, so a narrow gap does not split an area.
                for (int ny = Math.Max(0, cy - 2); ny <= Math.Min(rows - 1, cy + 2); ny++)
                    for (int nx = Math.Max(0, cx - 2); nx <= Math.Min(columns - 1, cx + 2); nx++)
                    {
                        if (significant[ny * columns + nx] && !visited[ny * columns + nx])
                        {
                            visited[ny * columns + nx] = true;
                            queue.Enqueue(ny * columns + nx);
                        }
                    }
            }
            // Single cells are dropped. The area kept is the cells' bounding box grown by two
            // pixels each side: 3 by 2 cells make 34 by 24 pixels.
            if (cells >= MinTiles)
                areas.Add((new Area(gridLeft + minColumn * Tile - 2, gridTop + minRow * Tile - 2, (maxColumn - minColumn + 1) * Tile + 4, (maxRow - minRow + 1) * Tile + 4), shiftX, shiftY));
        }
        return areas;
    }

    /// <summary>
    /// How far <paramref name="right"/> was set back to line up with <paramref name="left"/>: searched
    /// on pictures shrunk by four, then refined at full size.
    /// </summary>
    /// <remarks>
    /// A page of the same document is often a few points out; unaligned, a whole page of identical
    /// text would be reported as changed.
    /// </remarks>
    internal static (int shiftX, int shiftY) Offset(Gray left, Gray right)
    {
        Gray reducedLeft = left.Shrunk(4), reducedRight = right.Shrunk(4);
        // Example: a 1100 by 850 render shrinks to 275 by 212; 212 / 12 = 17 is clamped to 10, so
        // the coarse search covers ±10 shrunk pixels, ±40 full ones.
        int close = Math.Clamp(Math.Min(reducedLeft.Width, reducedLeft.Height) / 12, 2, Tile);
        (int column, int row) = Search(reducedLeft, reducedRight, 0, 0, close, 1);
        // The refine searched ±4 full pixels around the coarse result times four, covering what
        // shrinking by four rounds away, on every second pixel.
        return Search(left, right, column * 4, row * 4, 4, 2);
    }

    /// <summary>The offset, within <paramref name="reach"/> of <c>(cx, cy)</c>, that lines the two pages up best.</summary>
    private static (int X, int Y) Search(Gray left, Gray right, int cx, int cy, int reach, int sample)
    {
        // Each call makes (2 × reach + 1)² passes over the sampled pixels: reach 10 means 441.
        int bestX = cx, bestY = cy;
        double best = double.MaxValue;
        for (int shiftY = cy - reach; shiftY <= cy + reach; shiftY++)
            for (int shiftX = cx - reach; shiftX <= cx + reach; shiftX++)
            {
                long distance = 0L;
                int sampled = 0;
                // Only left's pixels are walked; where the shift reads past right's edge, white is
                // compared.
                for (int y = 0; y < left.Height; y += sample)
                    for (int x = 0; x < left.Width; x += sample)
                    {
                        distance += Math.Abs(left.At(x, y) - right.At(x + shiftX, y + shiftY));
                        sampled++;
                    }
                // A tie goes to the smaller shift.
                double cost = sampled == 0 ? 0 : distance / (double)sampled + 0.000001 * (shiftX * shiftX + shiftY * shiftY);
                if (cost < best)
                    (best, bestX, bestY) = (cost, shiftX, shiftY);
            }
        return (bestX, bestY);
    }

    /// <summary>
    /// A fingerprint of the page as it is shown: 24 by 32 tiles, the paint in each,
    /// centred and normalised, or empty where the page has nothing drawn or nothing distinctive.
    /// </summary>
    /// <remarks>
    /// Two pages are the same content only if their fingerprints are (within rounding of a grey):
    /// two pages that happen to have the same amount of drawing on them, elsewhere, are not.
    /// </remarks>
    public static float[] Signature(PdfDocument document, int page)
    {
        PdfSize size = document.DisplaySize(page);
        if (size.Width <= 0 || size.Height <= 0)
            return Array.Empty<float>();
        // Example: a 595 by 842 page renders about 68 by 96 pixels, so a tile is near 2.8 by 3
        // pixels.
        double scale = 96.0 / Math.Max(size.Width, size.Height);   // 96px on the longer side
        Gray? gray = Gray.Of(document.Render(page, new PdfRect(0, 0, size.Width, size.Height), scale));
        if (gray == null)
            return Array.Empty<float>();

        // 768 values, row by row, 24 to a row; fingerprints compare only with this same layout.
        float[] signature = new float[32 * 24];
        for (int ty = 0; ty < 32; ty++)
            for (int tx = 0; tx < 24; tx++)
            {
                // Integer bounds spread the remainder across tiles; Max keeps each tile at least
                // one pixel wide on pictures under 24 pixels across.
                int left = tx * gray.Width / 24, right = Math.Max(left + 1, (tx + 1) * gray.Width / 24);
                int top = ty * gray.Height / 32, bottom = Math.Max(top + 1, (ty + 1) * gray.Height / 32);
                long sum = 0L;
                int count = 0;
                for (int y = top; y < bottom; y++)
                    for (int x = left; x < right; x++)
                    {
                        sum += gray.At(x, y);
                        count++;
                    }
                signature[ty * 24 + tx] = count == 0 ? 255 : (float)sum / count;
            }

        // Centred and scaled to length one: the correlation of two then is the cosine of the angle between them.
        float mean = signature.Average();
        double length = 0;
        for (int i = 0; i < signature.Length; i++)
        {
            signature[i] -= mean;
            length += signature[i] * signature[i];
        }
        length = Math.Sqrt(length);
        // The threshold is 2 × √768 ≈ 55.4, a root-mean-square spread under two grey levels a
        // tile.
        if (length < 2 * Math.Sqrt(signature.Length))   // too little on the page to tell it apart
            return Array.Empty<float>();
        for (int i = 0; i < signature.Length; i++)
            signature[i] = (float)(signature[i] / length);
        return signature;
    }

    /// <summary>A rectangle in rendered pixels; the same shape as <see cref="PdfRect"/> but in another unit.</summary>
    internal readonly record struct Area(int X, int Y, int Width, int Height);

    /// <summary>An 8-bit grey bitmap, one byte a pixel, top row first; what is outside the page is white.</summary>
    internal sealed class Gray
    {
        public Gray(int width, int height)
        {
            Width = width;
            Height = height;
            // Width × Height bytes, row after row with no padding.
            Pixels = new byte[width * height];
        }

        public int Width { get; }
        public int Height { get; }
        public byte[] Pixels { get; }

        /// <summary>
        /// The uint cast makes a negative coordinate fail the same bound check.
        /// </summary>
        public int At(int x, int y)
        {
            // Outside the picture is white.
            return (uint)x >= (uint)Width || (uint)y >= (uint)Height ? 255 : Pixels[(y * Width) + x];
        }

        /// <summary>The pixels a render produced; BGRA, alpha ignored.</summary>
        public static Gray? Of(PixelBuffer? pixels)
        {
            if (pixels == null)
                return null;
            // Reads four bytes a pixel with no row padding, so Data must hold Width × Height × 4
            // packed bytes.
            var gray = new Gray(pixels.Width, pixels.Height);
            byte[] data = pixels.Data;
            for (int i = 0, o = 0; i < gray.Pixels.Length; i++, o += 4)
                gray.Pixels[i] = (byte)((data[o + 2] * 299 + data[o + 1] * 587 + data[o] * 114) / 1000);
            return gray;
        }

        /// <summary>Each pixel averaged with its neighbours, one either way across and down: how much of each is ink, rather than an edge an antialiased renderer sharpened.</summary>
        public Gray Blurred()
        {
            // A 3 by 3 box done as two passes of three; edges repeat the border pixel instead of
            // reading white.
            var horizontal = new Gray(Width, Height);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    horizontal.Pixels[(y * Width) + x] = (byte)((AtEdge(x - 1, y) + AtEdge(x, y) + AtEdge(x + 1, y)) / 3);
            var blurred = new Gray(Width, Height);
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    blurred.Pixels[(y * Width) + x] = (byte)((horizontal.AtEdge(x, y - 1) + horizontal.AtEdge(x, y) + horizontal.AtEdge(x, y + 1)) / 3);
            return blurred;
        }

        /// <summary>This picture's darkest and lightest pixel within one either way: what one pixel may render as, by a renderer that shifted it a pixel.</summary>
        public (Gray Min, Gray Max) Range()
        {
            Gray Filter(Gray source, bool across, bool max)
            {
                var filtered = new Gray(source.Width, source.Height);
                for (int y = 0; y < source.Height; y++)
                    for (int x = 0; x < source.Width; x++)
                    {
                        int before = across ? source.AtEdge(x - 1, y) : source.AtEdge(x, y - 1);
                        int here = source.AtEdge(x, y);
                        int after = across ? source.AtEdge(x + 1, y) : source.AtEdge(x, y + 1);
                        filtered.Pixels[(y * source.Width) + x] = (byte)(max ? Math.Max(before, Math.Max(here, after)) : Math.Min(before, Math.Min(here, after)));
                    }
                return filtered;
            }
            // Min and max over a 3 by 3 block, each done as a pass across then a pass down.
            return (Filter(Filter(this, true, false), false, false), Filter(Filter(this, true, true), false, true));
        }

        /// <summary>This picture averaged <paramref name="factor"/> pixels a side.</summary>
        public Gray Shrunk(int factor)
        {
            // At least one pixel each way; pixels past the last whole block are dropped, and a
            // factor larger than the picture repeats edge pixels.
            var shrunk = new Gray(Math.Max(1, Width / factor), Math.Max(1, Height / factor));
            for (int y = 0; y < shrunk.Height; y++)
                for (int x = 0; x < shrunk.Width; x++)
                {
                    int sum = 0, count = 0;
                    for (int dy = 0; dy < factor; dy++)
                        for (int dx = 0; dx < factor; dx++)
                        {
                            sum += AtEdge(x * factor + dx, y * factor + dy);
                            count++;
                        }
                    shrunk.Pixels[(y * shrunk.Width) + x] = (byte)(sum / count);
                }
            return shrunk;
        }

        /// <summary>
        /// Needs at least one pixel: with Width or Height zero, Math.Clamp throws.
        /// </summary>
        private int AtEdge(int x, int y) => Pixels[Math.Clamp(y, 0, Height - 1) * Width + Math.Clamp(x, 0, Width - 1)];
    }
}
