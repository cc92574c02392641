/*
 * Keeps a signature as vector art, a PNG picture, or both, and draws it with Avalonia. When art is
 * present it is drawn as filled or stroked geometry in the signature's colour; otherwise the
 * decoded picture is stretched into the target rectangle. SignatureStore loads the saved list the
 * first time it is read. Each add or remove swaps in a new list, writes the whole list back to the
 * file and raises Changed. A failed load keeps later edits in memory only, so the unreadable file
 * is never overwritten.
 */
using System.Text.Json.Serialization;
using ObreVia.Engine;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;

namespace ObreVia.Sign;

/// <summary>A remembered signature or set of initials: vector art plus a picture of itself (a PNG cut
/// out of a scan, or rendered from the vector) and when it was edited last.</summary>
public sealed record Signature
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Kind Type { get; init; }

    public VectorArt? Art { get; init; }

    public byte[]? ImagePng { get; init; }

    public Rgba Color { get; init; } = Rgba.Black;

    public DateTimeOffset Created { get; init; } = DateTimeOffset.Now;

    [JsonIgnore]
    public double AspectRatio
    {
        get
        {
            // Width over height, taken from the art's size first, then from the picture's pixels,
            // else 3. For example, art of 300 by 100 gives 3.
            if (Art is { Size.Height: > 0 } art)
                return art.Size.Width / art.Size.Height;
            if (Picture is { PixelSize.Height: > 0 } picture)
                return (double)picture.PixelSize.Width / picture.PixelSize.Height;
            return 3;
        }
    }

    private Bitmap? _picture;

    /// <summary>
    /// Decoded once and cached. Without PNG bytes it stays null, and the check runs again on each
    /// access.
    /// </summary>
    [JsonIgnore]
    public Bitmap? Picture => _picture ??= ImagePng is { Length: > 0 } bytes
        ? new(new MemoryStream(bytes))
        : null;

    public void Draw(DrawingContext dc, Rect rect)
    {
        // Art takes precedence when both are set, so Color only tints vector art; a picture is
        // drawn in its own colours.
        if (Art is { } art)
        {
            (uint red, uint green, uint blue, uint alpha) = Color.Bytes;

            IBrush brush = new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(
                (byte)alpha, (byte)red, (byte)green, (byte)blue));

            foreach (VectorPath path in art.Fitted(new(rect.X, rect.Y, rect.Width, rect.Height)))
            {
                StreamGeometry geometry = Geometry(path);

                if (path.Filled)
                {
                    dc.DrawGeometry(brush, null, geometry);
                }
                else
                {
                    // Strokes thinner than 0.5 are widened to 0.5 so that zero-width paths still
                    // show.
                    dc.DrawGeometry(null, new Pen(brush, Math.Max(path.LineWidth, 0.5), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), geometry);
                }
            }
        }
        else if (Picture is { } picture)
        {
            dc.DrawImage(picture, new Rect(picture.Size), rect);
        }
    }

    public static StreamGeometry Geometry(VectorPath path)
    {
        StreamGeometry geometry = new();

        using StreamGeometryContext context = geometry.Open();

        context.SetFillRule(FillRule.NonZero);

        // Tracks whether a figure has begun. Line and Curve elements before the first Move, or
        // after a Close with no new Move, are skipped.
        bool open = false;

        foreach (PathElement element in path.Elements)
        {
            switch (element.Type)
            {
                case PathElement.Kind.Move:

                    // A new Move ends the previous figure, closing it only when the path is
                    // filled.
                    if (open)
                        context.EndFigure(path.Filled);

                    context.BeginFigure(new(element.P1.X, element.P1.Y), path.Filled);

                    open = true;

                    break;

                case PathElement.Kind.Line:

                    if (open)
                        context.LineTo(new(element.P1.X, element.P1.Y));

                    break;

                case PathElement.Kind.Curve:

                    if (open)
                        context.CubicBezierTo(
                            new(element.P1.X, element.P1.Y),
                            new(element.P2.X, element.P2.Y),
                            new(element.P3.X, element.P3.Y));

                    break;

                case PathElement.Kind.Close:

                    if (open)
                    {
                        // An explicit Close always closes the figure, even on an unfilled stroke.
                        context.EndFigure(true);

                        open = false;
                    }

                    break;
            }
        }

        // Ends a figure that had no Close, with the same filled-only closing as a Move.
        if (open)
            context.EndFigure(path.Filled);

        return geometry;
    }

    public IImage Thumbnail(double width, double height)
    {
        // High-resolution render so handwriting stays crisp.
        RenderTargetBitmap target = new(new((int)(width * 2), (int)(height * 2)), new(96, 96));

        using DrawingContext dc = target.CreateDrawingContext();
        // The scale lets drawing use logical units while the bitmap has twice as many pixels each
        // way.
        using var _ = dc.PushTransform(Matrix.CreateScale(2, 2));

        // Fits the aspect ratio inside the box, floored at 0.1 to avoid dividing by zero. With
        // width 200, height 50 and ratio 3, fitWidth is min(200, 150) = 150 and fitHeight is 50,
        // centred 25 in from each side.
        double fitWidth = Math.Min(width, height * Math.Max(AspectRatio, 0.1));
        double fitHeight = fitWidth / Math.Max(AspectRatio, 0.1);

        Draw(dc, new((width - fitWidth) / 2, (height - fitHeight) / 2, fitWidth, fitHeight));

        return target;
    }

    /// <summary>What the signature looks like as raster pixels, for the final flattening.</summary>
    [JsonIgnore]
    public PixelBuffer? Pixels =>
        ImagePng is { Length: > 0 } png ? Create.ImagePage.PixelsOf(png, 1600) : null;

    public enum Kind
    {
        Signature,
        Initials,
    }
}

/// <summary>The signatures that have been created, kept on disk.</summary>
public static class SignatureStore
{
    /// <summary>
    /// Enums such as Kind are written as their names rather than numbers.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    static string FilePath => Path.Combine(Foundation.AppInfo.DataFolder, "signatures.dat");

    static List<Signature>? s_signatures;

    static bool s_loadFailed;

    /// <summary>
    /// Loaded from disk only on first access.
    /// </summary>
    public static IReadOnlyList<Signature> All => s_signatures ??= Load();

    public static IEnumerable<Signature> Signatures => All.Where(s => s.Type == Signature.Kind.Signature);
    public static IEnumerable<Signature> Initials => All.Where(s => s.Type == Signature.Kind.Initials);

    public static event Action? Changed;

    /// <summary>Holds the signatures in memory only, without loading or saving the file.</summary>
    internal static bool InMemory { get; set; }

    public static void Add(Signature signature)
    {
        // Builds a new list and swaps it in, so lists handed out earlier by All are not changed.
        List<Signature> all = All.ToList();

        all.Add(signature);

        s_signatures = all;

        Save();
    }

    public static void Remove(Signature signature)
    {
        // Matches by Id, so a copy of a record with the same Id removes the stored one.
        s_signatures = All.Where(s => s.Id != signature.Id).ToList();

        Save();
    }

    static List<Signature> Load()
    {
        if (InMemory)
            return [];

        try
        {
            byte[]? data = Foundation.PrivateData.Read(FilePath);

            if (data is null)
                return [];

            // A null result becomes an empty list; entries are ordered oldest first by Created.
            return (System.Text.Json.JsonSerializer.Deserialize<List<Signature>>(data, Json) ?? [])
                .OrderBy(s => s.Created)
                .ToList();
        }
        catch (Exception exception)
        {
            // The file is left untouched so that signatures that could not be read are not lost.
            Foundation.Log.Write(exception);

            // Later saves see this flag and skip writing, leaving the unreadable file intact.
            s_loadFailed = true;

            return [];
        }
    }

    static void Save()
    {
        // Listeners are still told of the in-memory change.
        if (InMemory || s_loadFailed)
        {
            Changed?.Invoke();

            return;
        }

        try
        {
            // The whole list is rewritten each time. A write failure is only logged, and Changed
            // is raised anyway.
            Foundation.PrivateData.Write(FilePath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(All.ToList(), Json));
        }
        catch (Exception exception)
        {
            Foundation.Log.Write(exception);
        }

        Changed?.Invoke();
    }
}
