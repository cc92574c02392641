using System;
using System.Collections.Generic;

namespace ObreVia.Engine;

/// <summary>
/// A point in PDF page space: points from the bottom-left corner, y growing upward.
/// </summary>
public readonly record struct PdfPoint(double X, double Y)
{
    public static readonly PdfPoint Zero = new(0, 0);
    public PdfPoint Offset(double dx, double dy) => new(X + dx, Y + dy);
    public double DistanceTo(PdfPoint other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}

public readonly record struct PdfSize(double Width, double Height)
{
    public static readonly PdfSize Zero = new(0, 0);
    public static readonly PdfSize A4 = new(595.28, 841.89);
    public static readonly PdfSize Letter = new(612, 792);
}

/// <summary>
/// An axis-aligned rectangle in PDF page space. Deliberately not
/// <c>System.Windows.Rect</c>: that type's origin is top-left with y growing
/// downward. Widths and heights are always non-negative; "is this point inside"
/// and similar are explicit so the convention is never ambiguous.
/// </summary>
public readonly record struct PdfRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Infinite origin marks "no rectangle"; every query checks IsNull first so the infinities
    /// never reach arithmetic.
    /// </summary>
    public static readonly PdfRect Null =
        new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);

    public static readonly PdfRect Empty = new(0, 0, 0, 0);

    /// <summary>
    /// Edges may come in either order: left 10, right 4 gives X 4 and Width 6, so width and height
    /// are never negative.
    /// </summary>
    public static PdfRect FromEdges(double left, double bottom, double right, double top)
        => new(Math.Min(left, right), Math.Min(bottom, top),
               Math.Abs(right - left), Math.Abs(top - bottom));

    public bool IsNull => double.IsInfinity(X) || double.IsInfinity(Y);
    /// <summary>
    /// A Null rectangle also counts as empty, and so does a zero-width or zero-height one.
    /// </summary>
    public bool IsEmpty => IsNull || Width <= 0 || Height <= 0;

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2.0;
    public double MidY => Y + Height / 2.0;

    public PdfPoint Origin => new(X, Y);
    public PdfSize Size => new(Width, Height);
    public PdfPoint Center => new(MidX, MidY);

    public PdfRect(PdfPoint origin, PdfSize size) : this(origin.X, origin.Y, size.Width, size.Height) { }

    /// <summary>
    /// Inclusive containment: a point exactly on the edge is inside.
    /// </summary>
    public bool Contains(PdfPoint p) => !IsNull && p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

    public bool Contains(PdfRect r) => !IsNull && !r.IsNull
        && r.MinX >= MinX && r.MaxX <= MaxX && r.MinY >= MinY && r.MaxY <= MaxY;

    /// <summary>
    /// Strict comparisons, so rectangles that only share an edge do not intersect, unlike the
    /// inclusive point Contains.
    /// </summary>
    public bool Intersects(PdfRect r) => !IsNull && !r.IsNull
        && r.MinX < MaxX && r.MaxX > MinX && r.MinY < MaxY && r.MaxY > MinY;

    public PdfRect Intersection(PdfRect r)
    {
        // Touching or disjoint rectangles yield Null rather than a zero-area rectangle.
        if (!Intersects(r)) return Null;
        double x = Math.Max(MinX, r.MinX), y = Math.Max(MinY, r.MinY);
        double w = Math.Min(MaxX, r.MaxX) - x, h = Math.Min(MaxY, r.MaxY) - y;
        return new PdfRect(x, y, w, h);
    }

    public PdfRect Union(PdfRect r)
    {
        // Null is the identity for union, so a running union can start from Null.
        if (IsNull) return r;
        if (r.IsNull) return this;
        double x = Math.Min(MinX, r.MinX), y = Math.Min(MinY, r.MinY);
        double w = Math.Max(MaxX, r.MaxX) - x, h = Math.Max(MaxY, r.MaxY) - y;
        return new PdfRect(x, y, w, h);
    }

    /// <summary>
    /// Shrink (positive) or grow (negative) by one margin per axis, keeping the
    /// rectangle non-negative: over-shrinking yields <see cref="Null"/> rather
    /// than a rectangle with negative width.
    /// </summary>
    public PdfRect Inset(double dx, double dy)
    {
        if (IsNull) return this;
        double w = Width - 2.0 * dx, h = Height - 2.0 * dy;
        // Checked before building the result so over-shrinking never produces a negative size.
        if (w < 0 || h < 0) return Null;
        return new PdfRect(X + dx, Y + dy, w, h);
    }

    /// <summary>
    /// Moving Null keeps it Null instead of shifting infinities.
    /// </summary>
    public PdfRect Offset(double dx, double dy) => IsNull ? this : new PdfRect(X + dx, Y + dy, Width, Height);

    /// <summary>
    /// The tight bounding rectangle of a point set; <see cref="Null"/> for an
    /// empty set. No padding.
    /// </summary>
    public static PdfRect Bounds(IEnumerable<PdfPoint> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        // Tracked separately because the infinite seeds would otherwise produce a rectangle of
        // infinite width for an empty set.
        bool any = false;
        foreach (PdfPoint p in points)
        {
            any = true;
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }
        // A single point gives a zero-size rectangle at that point, which IsEmpty reports as
        // empty.
        return any ? new PdfRect(minX, minY, maxX - minX, maxY - minY) : Null;
    }
}

/// <summary>
/// The geometry of one PDF page: its natural (unrotated) box and its display
/// rotation in quarter turns (0..3).
/// <para>Page space: points from the bottom-left corner of the box, y growing
/// upward. Display space: origin at the displayed page's top-left corner, y
/// growing downward, extent <see cref="DisplaySize"/>.</para>
/// </summary>
public readonly record struct PageGeometry
{
    public PdfRect Box { get; }
    public int Rotation { get; }

    /// <summary>
    /// Normalise <paramref name="rotation"/> into 0..3 (a display rotation is an
    /// integer multiple of 90 degrees), so every consumer agrees on what e.g.
    /// rotation 4 means.
    /// </summary>
    public PageGeometry(PdfRect box, int rotation)
    {
        Box = box;
        // Adding 4 before the second modulo keeps negative turns in range: -1 gives (-1 + 4) % 4 =
        // 3, where -1 % 4 alone would stay -1.
        Rotation = ((rotation % 4) + 4) % 4;
    }

    /// <summary>The page's extent as displayed: <see cref="Box"/> swapped for 90/270.</summary>
    public PdfSize DisplaySize => Rotation % 2 == 0 ? Box.Size : new PdfSize(Box.Height, Box.Width);

    /// <summary>PDF page space to display space.</summary>
    public PdfPoint ToDisplay(PdfPoint p) => Rotation switch
    {
        1 => new PdfPoint(p.Y - Box.MinY, p.X - Box.MinX),
        2 => new PdfPoint(Box.MaxX - p.X, p.Y - Box.MinY),
        3 => new PdfPoint(Box.MaxY - p.Y, Box.MaxX - p.X),
        _ => new PdfPoint(p.X - Box.MinX, Box.MaxY - p.Y),
    };

    /// <summary>Display space to PDF page space (exact inverse of <see cref="ToDisplay(PdfPoint)"/>).</summary>
    public PdfPoint ToPage(PdfPoint d) => Rotation switch
    {
        1 => new PdfPoint(d.Y + Box.MinX, d.X + Box.MinY),
        2 => new PdfPoint(Box.MaxX - d.X, d.Y + Box.MinY),
        3 => new PdfPoint(Box.MaxX - d.Y, Box.MaxY - d.X),
        _ => new PdfPoint(d.X + Box.MinX, Box.MaxY - d.Y),
    };

    /// <summary>
    /// Map a page-space rectangle to display space through two opposite corners.
    /// </summary>
    public PdfRect ToDisplay(PdfRect r) => PdfRect.Bounds(new[]
    {
        ToDisplay(new PdfPoint(r.MinX, r.MinY)),
        ToDisplay(new PdfPoint(r.MaxX, r.MaxY)),
    });

    /// <summary>
    /// Same two-corner mapping in the reverse direction.
    /// </summary>
    public PdfRect ToPage(PdfRect r) => PdfRect.Bounds(new[]
    {
        ToPage(new PdfPoint(r.MinX, r.MinY)),
        ToPage(new PdfPoint(r.MaxX, r.MaxY)),
    });

    /// <summary>
    /// The display rotation in radians: 0, 90°, 180° or 270°.
    /// </summary>
    public double UprightAngle => Rotation * (Math.PI / 2.0);
}
