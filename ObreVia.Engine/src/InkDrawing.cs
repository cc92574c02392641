namespace ObreVia.Engine;

/// <summary>The drawing a markup puts on a page: the strokes themselves plus, for an arrow, the head.</summary>
/// <remarks><see cref="InkList"/> is what the model stores.</remarks>
public sealed class InkDrawing
{
    /// <param name="markup">A line or arrow draws its first stroke from end to end (an arrow adds its
    /// head); every other kind draws all of its strokes, smoothed.</param>
    public InkDrawing(Markup markup)
    {
        Paths = new List<VectorPath>();
        InkList = new List<List<PdfPoint>>();

        switch (markup.Type)
        {
            case Markup.Kind.Line or Markup.Kind.Arrow:
                // Fewer than two points gives no direction, so the line or arrow draws nothing and
                // the Ink list stays empty.
                if (markup.Strokes.Count == 0 || markup.Strokes[0].Count < 2) break;
                // Only the first stroke's ends count; points between them and any later strokes
                // are dropped.
                PdfPoint from = markup.Strokes[0][0], to = markup.Strokes[0][^1];
                if (markup.Type == Markup.Kind.Arrow)
                {
                    var head = new ArrowHead(from, to, markup.LineWidth);
                    // The line ends at the head's base, not the tip: the head is its own filled path,
                    // and a stroked line running to the tip shows past the point at this width.
                    // Stroked, not filled: a path's standard is a filled shape, which a line has none of.
                    Paths.Add(new VectorPath { Filled = false, Elements = [PathElement.MoveTo(from), PathElement.LineTo(head.Base)] });
                    Paths.Add(new VectorPath
                    {
                        Filled = true,
                        Elements =
                        [
                            PathElement.MoveTo(to),
                            PathElement.LineTo(head.Left),
                            PathElement.LineTo(head.Right),
                            PathElement.ClosePath
                        ]
                    });
                    // The Ink list keeps the head too, not only the line.
                    InkList.Add([from, to]);
                    // The head is kept as a three-point stroke, wing to tip to wing, so it is
                    // still drawn where only the Ink list is read.
                    InkList.Add([head.Left, to, head.Right]);
                }
                else
                {
                    Paths.Add(new VectorPath { Filled = false, Elements = [PathElement.MoveTo(from), PathElement.LineTo(to)] });
                    InkList.Add([from, to]);
                }
                break;

            default:
                // Each stroke becomes one smoothed path, so Paths and InkList keep the same order
                // and count.
                Paths.AddRange(markup.Strokes.Select(VectorPath.Smooth));
                InkList.AddRange(markup.Strokes);
                break;
        }
    }

    /// <summary>The curves that make the drawing.</summary>
    public List<VectorPath> Paths { get; }

    /// <summary>The drawn points, stroke by stroke.</summary>
    public List<List<PdfPoint>> InkList { get; }
}

/// <summary>The two wings of an arrow head, opening behind its tip.</summary>
public readonly record struct ArrowHead
{
    /// <summary>Builds the head's wings at the tip of a stroke running from <paramref name="from"/>.</summary>
    public ArrowHead(PdfPoint from, PdfPoint to, double lineWidth)
    {
        // The head grows with the line but is never shorter than 9: width 2 gives max(7, 9) = 9,
        // width 4 gives 14. When from equals to, Atan2 returns 0 and the head opens toward
        // negative X.
        double length = Math.Max(lineWidth * 3.5, 9), angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
        const double spread = Math.PI / 7; // the wings' half-opening
        // Each wing sits length back from the tip, turned by spread (about 25.7 degrees) to either
        // side of the line.
        Left = new PdfPoint(to.X - length * Math.Cos(angle - spread), to.Y - length * Math.Sin(angle - spread));
        Right = new PdfPoint(to.X - length * Math.Cos(angle + spread), to.Y - length * Math.Sin(angle + spread));
        // The base sits 0.7 of the wing length behind the tip (6.3 for a length of 9), inside the
        // filled head, so no gap shows where line and head meet.
        Base = new PdfPoint(to.X - length * 0.7 * Math.Cos(angle), to.Y - length * 0.7 * Math.Sin(angle));
    }

    /// <summary>One wing's outer end.</summary>
    public PdfPoint Left { get; }

    /// <summary>The opposite wing's outer end.</summary>
    public PdfPoint Right { get; }

    /// <summary>Where the wings meet, where the line ends.</summary>
    public PdfPoint Base { get; }
}
