using ObreVia.Engine.Text;

namespace ObreVia.Engine.Redaction;

/// <summary>The arithmetic of frames and boxes and the flattening of text paths.</summary>
internal static class RedactGeometry
{
    /// <summary>
    /// PDF's row-vector convention: x' = a x + c y + e and y' = b x + d y + f.
    /// </summary>
    public static PdfPoint Apply(this ContentMatrix m, double x, double y) =>
        new(m.A * x + m.C * y + m.E, m.B * x + m.D * y + m.F);

    public static PdfPoint Apply(this ContentMatrix m, PdfPoint p) => m.Apply(p.X, p.Y);

    /// <summary>The larger of the lengths the matrix stretches its two axes to.</summary>
    public static double Stretch(this ContentMatrix m) =>
        Math.Max(Math.Sqrt(m.A * m.A + m.B * m.B), Math.Sqrt(m.C * m.C + m.D * m.D));

    public static bool Inside(PdfPoint p, IReadOnlyList<PdfRect> marks)
    {
        foreach (var mark in marks)
        {
            // Bounds are inclusive: a point on a mark's edge is inside it.
            if (p.X >= mark.MinX && p.X <= mark.MaxX && p.Y >= mark.MinY && p.Y <= mark.MaxY)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// How much of a glyph's box the marks cover, sampled on a grid of points, and whether the
    /// centre of the box is inside one.
    /// </summary>
    public static (double coverage, bool apex) Coverage(PdfPoint origin, PdfPoint along, PdfPoint up,
        IReadOnlyList<PdfRect> marks)
    {
        const int grid = 6;
        const int lift = 4;
        var inked = 0;
        for (var i = 0; i < grid; i++)
        {
            var a = (i + .5) / grid;
            // 6 by 4 samples at cell centres, 24 in all, never on the box's edges. 12 samples
            // inside marks give a coverage of .5.
            for (var j = 0; j < lift; j++)
            {
                var t = (j + .5) / lift;
                if (Inside(new PdfPoint(origin.X + along.X * a + up.X * t,
                        origin.Y + along.Y * a + up.Y * t), marks))
                {
                    inked++;
                }
            }
        }

        // The centre of the box, at half along and half up.
        var stem = new PdfPoint(origin.X + along.X / 2 + up.X / 2, origin.Y + along.Y / 2 + up.Y / 2);
        return (inked / (double)(grid * lift), Inside(stem, marks));
    }

    /// <summary>
    /// Whether a convex polygon and a rectangle overlap, tested against their bounds and along
    /// the normals of the polygon's edges.
    /// </summary>
    public static bool Overlaps(IReadOnlyList<PdfPoint> polygon, PdfRect rect)
    {
        if (polygon.Count == 0)
        {
            return false;
        }

        if (polygon.Max(p => p.X) < rect.MinX || polygon.Min(p => p.X) > rect.MaxX
            || polygon.Max(p => p.Y) < rect.MinY || polygon.Min(p => p.Y) > rect.MaxY)
        {
            return false;
        }

        var corners = new[] { new PdfPoint(rect.MinX, rect.MinY), new PdfPoint(rect.MaxX, rect.MinY),
            new PdfPoint(rect.MaxX, rect.MaxY), new PdfPoint(rect.MinX, rect.MaxY) };
        // Separating axes: the bounds test above stands in for the rectangle's own axes, so only
        // the polygon's edge normals are tried. This holds only for convex polygons, and shapes
        // that merely touch count as overlapping.
        for (var i = 0; i < polygon.Count; i++)
        {
            var p = polygon[i];
            var q = polygon[(i + 1) % polygon.Count];
            var axisX = q.Y - p.Y;
            var axisY = p.X - q.X;
            // Repeated points make a zero-length edge, which has no normal.
            if (axisX == 0 && axisY == 0)
            {
                continue;
            }

            var aMin = double.MaxValue;
            var aMax = double.MinValue;
            foreach (var corner in polygon)
            {
                var t = corner.X * axisX + corner.Y * axisY;
                aMin = Math.Min(aMin, t);
                aMax = Math.Max(aMax, t);
            }

            var bMin = double.MaxValue;
            var bMax = double.MinValue;
            foreach (var corner in corners)
            {
                var t = corner.X * axisX + corner.Y * axisY;
                bMin = Math.Min(bMin, t);
                bMax = Math.Max(bMax, t);
            }

            if (bMax < aMin || bMin > aMax)
            {
                return false;
            }
        }

        return true;
    }

    public static bool Overlaps(IReadOnlyList<PdfPoint> polygon, IReadOnlyList<PdfRect> marks) =>
        marks.Any(mark => Overlaps(polygon, mark));

    public static PdfRect Bounds(IEnumerable<PdfPoint> points) => PdfRect.Bounds(points);

    /// <summary>
    /// Whether the marks cover the whole of a rectangle: one of them holding it, or every point of
    /// a grid over it lying inside one.
    /// </summary>
    public static bool Covered(PdfRect rect, IReadOnlyList<PdfRect> marks)
    {
        foreach (var mark in marks)
        {
            if (mark.Contains(rect))
            {
                return true;
            }
        }

        const int divisions = 12;
        // 13 by 13 points including the edges, 169 in all. Only these points are tested.
        for (var i = 0; i <= divisions; i++)
        {
            for (var j = 0; j <= divisions; j++)
            {
                if (!Inside(new PdfPoint(rect.MinX + rect.Width * i / divisions,
                        rect.MinY + rect.Height * j / divisions), marks))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Whether two rectangles overlap by more than a tolerance. Two only meeting at edges or
    /// corners is not an overlap.
    /// </summary>
    public static bool Overlap(PdfRect a, PdfRect b, double tolerance = .01) =>
        Math.Min(a.MaxX, b.MaxX) - Math.Max(a.MinX, b.MinX) > tolerance &&
        Math.Min(a.MaxY, b.MaxY) - Math.Max(a.MinY, b.MinY) > tolerance;

    /// <summary>One side of a line: a point lies on the inner side when <see cref="Side"/> is at most zero.</summary>
    public readonly record struct HalfPlane(double A, double B, double C)
    {
        /// <summary>
        /// For (1, 0, MinX), Side is x - MinX, so the inner side is x &lt;= MinX.
        /// </summary>
        public double Side(PdfPoint p) => A * p.X + B * p.Y - C;
    }

    /// <summary>
    /// The regions that together make up everything outside a mark: left of it, right of it, and
    /// below and above it between its sides.
    /// </summary>
    public static HalfPlane[][] Outside(PdfRect mark) =>
    [
        [new(1, 0, mark.MinX)],
        [new(-1, 0, -mark.MaxX)],
        [new(-1, 0, -mark.MinX), new(1, 0, mark.MaxX), new(0, 1, mark.MinY)],
        [new(-1, 0, -mark.MinX), new(1, 0, mark.MaxX), new(0, -1, -mark.MaxY)],
    ];

    /// <summary>
    /// Whether a rectangle can reach a region at all: not when all of its corners lie on the outer
    /// side of one of the region's lines.
    /// </summary>
    public static bool CanMeet(PdfRect rect, IReadOnlyList<HalfPlane> region)
    {
        var corners = new[] { new PdfPoint(rect.MinX, rect.MinY), new PdfPoint(rect.MaxX, rect.MinY),
            new PdfPoint(rect.MaxX, rect.MaxY), new PdfPoint(rect.MinX, rect.MaxY) };
        foreach (var plane in region)
        {
            // The 1e-9 slack lets a rectangle lying on a line still count as meeting the region.
            if (corners.All(p => plane.Side(p) > 1e-9))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The regions of the bounds left after taking each mark that overlaps them away, or
    /// <c>null</c> when there come to be more of them than <paramref name="limit"/>.
    /// </summary>
    public static List<HalfPlane[]>? RegionsOutside(PdfRect bounds, IReadOnlyList<PdfRect> marks,
        int limit = 512)
    {
        // One region with no lines: the whole plane.
        var regions = new List<HalfPlane[]> { Array.Empty<HalfPlane>() };
        foreach (var mark in marks)
        {
            // A zero tolerance skips marks that only touch the bounds.
            if (!Overlap(bounds, mark, 0))
            {
                continue;
            }

            var next = new List<HalfPlane[]>();
            foreach (var region in regions)
            {
                foreach (var outside in Outside(mark))
                {
                    var combined = region.Concat(outside).ToArray();
                    if (CanMeet(bounds, combined))
                    {
                        // Each overlapping mark can multiply the regions by four. Five such marks
                        // reach 1024 before pruning, past the default limit of 512.
                        next.Add(combined);
                    }
                }
            }

            regions = next;
            if (regions.Count > limit)
            {
                return null;
            }
        }

        return regions;
    }

    /// <summary>The part of a convex shape that lies on the inner side of every one of these lines.</summary>
    public static List<PdfPoint> Clip(IReadOnlyList<PdfPoint> polygon, IReadOnlyList<HalfPlane> region)
    {
        var list = new List<PdfPoint>(polygon);
        foreach (var plane in region)
        {
            if (list.Count == 0)
            {
                break;
            }

            var next = new List<PdfPoint>(list.Count + 4);
            for (var i = 0; i < list.Count; i++)
            {
                var p = list[i];
                var q = list[(i + 1) % list.Count];
                var sp = plane.Side(p);
                var sq = plane.Side(q);
                // Points on the line count as inside and are kept.
                var inp = sp <= 0;
                var inq = sq <= 0;
                if (inp)
                {
                    next.Add(p);
                }

                if (inp != inq)
                {
                    // The signs differ here, so t lies between 0 and 1. This is where the edge
                    // crosses the line.
                    var t = sp / (sp - sq);
                    next.Add(new PdfPoint(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
                }
            }

            list = next;
        }

        return list;
    }

    /// <summary>The parts of a line that lie outside every zone.</summary>
    public static List<(double from, double to)> OutsideParts(PdfPoint p, PdfPoint q, IReadOnlyList<PdfRect> marks)
    {
        var cuts = new List<(double, double)>();
        var dx = q.X - p.X;
        var dy = q.Y - p.Y;
        foreach (var mark in marks)
        {
            // t runs from 0 at p to 1 at q. [t0, t1] narrows to the part of the line inside this
            // mark.
            var t0 = 0.0;
            var t1 = 1.0;
            bool Edge(double denominator, double numerator)
            {
                // A line parallel to this edge is inside it wholly or not at all, depending on the
                // numerator's sign.
                if (Math.Abs(denominator) < 1e-12)
                {
                    return numerator >= 0;
                }

                var t = numerator / denominator;
                if (denominator < 0)
                {
                    if (t > t1)
                    {
                        return false;
                    }

                    if (t > t0)
                    {
                        t0 = t;
                    }
                }
                else
                {
                    if (t < t0)
                    {
                        return false;
                    }

                    if (t < t1)
                    {
                        t1 = t;
                    }
                }

                return true;
            }

            if (Edge(-dx, p.X - mark.MinX) && Edge(dx, mark.MaxX - p.X) && Edge(-dy, p.Y - mark.MinY)
                && Edge(dy, mark.MaxY - p.Y) && t1 > t0)
            {
                cuts.Add((t0, t1));
            }
        }

        cuts.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        var keep = new List<(double, double)>();
        var reached = 0.0;
        // Overlapping cuts are merged. (.2, .4) and (.3, .6) leave (0, .2) and (.6, 1).
        foreach (var (from, to) in cuts)
        {
            // Gaps under 1e-9 are dropped.
            if (from > reached + 1e-9)
            {
                keep.Add((reached, from));
            }

            reached = Math.Max(reached, to);
        }

        if (reached < 1 - 1e-9)
        {
            keep.Add((reached, 1));
        }

        return keep;
    }

    public static PdfPoint Lerp(PdfPoint p, PdfPoint q, double t) =>
        new(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t);

    /// <summary>
    /// A cubic curve as points along it, in steps of about three quarters of a unit; the start
    /// point is left out.
    /// </summary>
    public static IEnumerable<PdfPoint> Flatten(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3)
    {
        // The control polygon is at least as long as the curve, so its length bounds the step size
        // from above.
        var length = p0.DistanceTo(p1) + p1.DistanceTo(p2) + p2.DistanceTo(p3);
        // A polygon length of 30 gives 40 steps, within the limits of 2 and 256.
        var steps = (int)Math.Clamp(Math.Ceiling(length / .75), 2, 256);
        // Starting at 1 leaves out p0, so joined curves do not repeat their shared point.
        for (var i = 1; i <= steps; i++)
        {
            var t = i / (double)steps;
            var s = 1 - t;
            yield return new PdfPoint(
                s * s * s * p0.X + 3 * s * s * t * p1.X + 3 * s * t * t * p2.X + t * t * t * p3.X,
                s * s * s * p0.Y + 3 * s * s * t * p1.Y + 3 * s * t * t * p2.Y + t * t * t * p3.Y);
        }
    }
}
