using System.Text.Json.Serialization;

namespace ObreVia.Engine;

/// <summary>One element of a vector path: a move, line, cubic curve or close, in the asset's coordinate space.</summary>
public readonly record struct PathElement(PathElement.Kind Type, PdfPoint P1 = default, PdfPoint P2 = default, PdfPoint P3 = default)
{
    public enum Kind
    {
        Move,
        Line,
        Curve,
        Close,
    }

    public static readonly PathElement ClosePath = new(Kind.Close);

    public static PathElement MoveTo(PdfPoint p) => new(Kind.Move, p);

    public static PathElement LineTo(PdfPoint p) => new(Kind.Line, p);

    public static PathElement CurveTo(PdfPoint c1, PdfPoint c2, PdfPoint end) => new(Kind.Curve, c1, c2, end);

    [JsonIgnore]
    public PdfPoint End => Type == Kind.Curve ? P3 : P1;
}

public sealed record VectorPath
{
    public List<PathElement> Elements { get; init; } = new();

    public bool Filled { get; init; } = true;

    public double LineWidth { get; init; } = 1.2;

    public VectorPath Mapped(Func<PdfPoint, PdfPoint> transform) => this with
    {
        Elements = Elements.Select(element => element.Type switch
        {
            PathElement.Kind.Move => PathElement.MoveTo(transform(element.P1)),
            PathElement.Kind.Line => PathElement.LineTo(transform(element.P1)),
            PathElement.Kind.Curve => PathElement.CurveTo(transform(element.P1), transform(element.P2), transform(element.P3)),
            _ => element,
        }).ToList(),
    };

    /// <summary>Open stroked path through <paramref name="points"/> (asset space), smoothed with Catmull-Rom
    /// interpolation so digitized contours come out fluid rather than jagged.</summary>
    public static VectorPath Smooth(IReadOnlyList<PdfPoint> points)
    {
        var path = new List<PathElement>();
        // No points yields a path with no elements, which counts towards IsEmpty on the containing
        // art.
        if (points.Count == 0)
        {
            return new VectorPath { Filled = false };
        }

        path.Add(PathElement.MoveTo(points[0]));
        // One or two points give a single straight segment; a lone point becomes a zero-length
        // line from itself to itself.
        if (points.Count <= 2)
        {
            path.Add(PathElement.LineTo(points.Count == 2 ? points[1] : points[0]));
        }
        else
        {
            for (var i = 0; i < points.Count - 1; i++)
            {
                // Neighbours are clamped at both ends, so the first and last segments reuse their
                // own endpoint as the missing neighbour and no index leaves the list.
                var p0 = points[Math.Max(i - 1, 0)];
                var p1 = points[i];
                var p2 = points[i + 1];
                var p3 = points[Math.Min(i + 2, points.Count - 1)];
                // Catmull-Rom tangent converted to Bezier: each control point sits a sixth of the
                // neighbour-to-neighbour span from its end. For p0=(0,0), p1=(6,0), p2=(12,6) the
                // first control point is (8,1).
                var c1 = new PdfPoint(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                var c2 = new PdfPoint(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                path.Add(PathElement.CurveTo(c1, c2, p2));
            }
        }

        return new VectorPath { Elements = path, Filled = false };
    }

    [JsonIgnore]
    public PdfRect Bounds => PdfRect.Bounds(Elements
        .Where(e => e.Type != PathElement.Kind.Close)
        .SelectMany(e => e.Type == PathElement.Kind.Curve ? new[] { e.P1, e.P2, e.P3 } : new[] { e.P1 }));
}

/// <summary>Vector artwork for a <see cref="CatalogAssetType.Vector"/> asset: paths in a
/// <see cref="Size"/> coordinate space (y-down), drawn fitted into a layout target rect.</summary>
public sealed record VectorArt(PdfSize Size, List<VectorPath> Paths)
{
    [JsonIgnore]
    public bool IsEmpty => Paths.All(path => path.Elements.Count == 0);

    /// <summary>The art's paths mapped to fit <paramref name="rect"/>, preserving aspect ratio and centering,
    /// with line widths scaled by the same factor.</summary>
    public List<VectorPath> Fitted(PdfRect rect)
    {
        // A zero or negative size would make the scale divide by zero, so nothing is drawn.
        if (Size.Width <= 0 || Size.Height <= 0)
        {
            return new List<VectorPath>();
        }

        // The smaller axis ratio keeps the whole art inside the target; the leftover space on the
        // other axis is split evenly. A 100x50 art in a 200x200 rect gets scale 2 and dy offset
        // 50.
        var scale = Math.Min(rect.Width / Size.Width, rect.Height / Size.Height);
        var dx = rect.MinX + (rect.Width - Size.Width * scale) / 2;
        var dy = rect.MinY + (rect.Height - Size.Height * scale) / 2;
        return Paths.Select(path => path.Mapped(p => new PdfPoint(dx + p.X * scale, dy + p.Y * scale))
            with { LineWidth = path.LineWidth * scale }).ToList();
    }
}
