using Avalonia.Media;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Foundation;

namespace ObreVia.MarkupTools;

/// <summary>
/// The ONE Helvetica text layout. On screen Avalonia's own Family and measurement; the exported
/// PDF draws the same lines with Helvetica's widths. Keeping the rule in one place is what keeps
/// the on-screen text and the file text identical.
/// </summary>
public static class TextStamp
{
    /// <summary>
    /// Fractions of the font size: the baseline sits 0.905 of a size below the line top and lines
    /// step 1.149 sizes apart, matching the outline font's 905 ascent and -212 descent per 1000
    /// units.
    /// </summary>
    public const double Baseline = 0.905;
    public const double LineSpacing = 1.149;

    /// <summary>Avalonia names the embedded typeface of the Liberation face it ships.</summary>
    public static readonly Avalonia.Media.FontFamily Family =
        new("avares://ObreVia/Assets/Liberation#Liberation Sans");

    /// <summary>Liberation Sans, metric-compatible with Helvetica.</summary>
    private static readonly System.Lazy<FontFace> Sans = new(() =>
    {
        // A missing font file yields null, and Width then falls back to an estimate instead of
        // failing.
        var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "fonts", "LiberationSans-Regular.ttf");
        return System.IO.File.Exists(path) ? FontFace.Load(System.IO.File.ReadAllBytes(path)) : null;
    });

    /// <summary>
    /// Guards the typeface cache and the SkiaSharp lookups in GlyphOf, which may be reached from
    /// more than one thread.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Without the font file every character counts as 0.55 of the size, so a 10-character line at
    /// 12 points measures 66.
    /// </summary>
    public static double Width(string text, double size) =>
        Sans.Value?.Width(text, size) ?? text.Length * size * 0.55;

    /// <summary>
    /// The WinAnsi characters beyond Latin-1 that Helvetica still draws. Anything else — a Polish
    /// accent, a Greek, Cyrillic or CJK letter — has no place in the standard 14 fonts, and neither
    /// has a control below 32 other than a line break.
    /// </summary>
    private const string WinAnsiExtras = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";

    /// <summary>
    /// Accepts line breaks, printable ASCII, Latin-1 from 160 to 255 and the WinAnsi extras;
    /// controls 127 to 159 fall outside, since WinAnsi puts other characters at those codes.
    /// </summary>
    public static bool FitsHelvetica(string text) =>
        text.All(c => c is '\n' or '\r' || c >= 32 && c <= 255 && (c < 127 || c > 159) || WinAnsiExtras.Contains(c));

    /// <summary>
    /// Text the standard fonts can draw goes out as plain lines; anything else also carries an
    /// outline font built from the glyphs the lines use.
    /// </summary>
    public static StampContent Content(string text, List<StampContent.Line> lines)
    {
        // The fit test runs over the whole text, so one character outside the set makes every line
        // carry the outline font.
        if (FitsHelvetica(text))
            return new() { Lines = lines };
        var glyphs = new Dictionary<int, OutlineFont.Glyph>();
        // Glyphs are gathered from the laid-out lines, not the raw text, and each code point is
        // built only once; line breaks and other controls below 0x20 get none.
        foreach (var rune in string.Concat(lines.Select(line => line.Text)).EnumerateRunes())
            if (rune.Value >= 0x20 && !glyphs.ContainsKey(rune.Value) &&
                GlyphOf(rune.Value) is { } glyph)
                glyphs[rune.Value] = glyph;
        // Uses the same 905/-212 ascent and descent as Baseline, so outlined lines sit where
        // Helvetica lines would.
        var (font, _) = OutlineFont.Make("ObreVia Outlines", 905, -212, glyphs, 1000);
        return new() { Lines = lines, Font = font };
    }

    /// <summary>
    /// A text box's lines laid out again from its markup, as the editor first put them: each
    /// line's baseline <see cref="Baseline"/> of a size below its top, the lines
    /// <see cref="LineSpacing"/> apart from the box's top-left, in display space.
    /// </summary>
    public static List<StampContent.Line> Lines(Markup markup, PageGeometry geometry)
    {
        var box = geometry.ToDisplay(markup.Rects.Count > 0 ? markup.Rects[0] : PdfRect.Empty);
        var text = markup.Text.Split('\n');
        var lines = new List<StampContent.Line>();
        for (int i = 0; i < text.Length; i++)
        {
            // A blank line still takes its place, as it did in the editor.
            if (text[i].Length > 0)
                lines.Add(new(text[i], new PdfPoint(box.MinX, box.MinY + (i * LineSpacing + Baseline) * markup.FontSize)));
        }
        return lines;
    }

    /// <summary>
    /// The Liberation face, pinned by its file. SkiaSharp is otherwise free to pick a system font
    /// that shares the family name — a different face with different advances and a taller baseline.
    /// </summary>
    private static SkiaSharp.SKTypeface LiberationSans
    {
        get
        {
            lock (Gate)
            {
                // The default family name serves only as the cache key; a null stored here means
                // the file was missing and no further load is tried.
                if (Typefaces.TryGetValue(Avalonia.Media.FontFamily.DefaultFontFamilyName, out var face))
                    return face;
                var path = System.IO.Path.Combine(System.AppContext.BaseDirectory, "fonts", "LiberationSans-Regular.ttf");
                var typeface = System.IO.File.Exists(path) ? SkiaSharp.SKTypeface.FromFile(path) : null;
                Typefaces[Avalonia.Media.FontFamily.DefaultFontFamilyName] = typeface;
                return typeface;
            }
        }
    }

    /// <summary>
    /// The outline and advance of one character at 1000 units: from the named family when it has
    /// the glyph, else from Liberation Sans, else from whichever system face carries it for the
    /// current language. Null when none does.
    /// </summary>
    public static Engine.Fonts.OutlineFont.Glyph GlyphOf(int character, string fontFamily = null)
    {
        lock (Gate)
        {
            // An explicit family wins when it carries the glyph.
            var typeface = fontFamily != null
                ? SkiaSharp.SKFontManager.Default.MatchFamily(fontFamily)
                : null;
            // A family that matches but lacks the character, with glyph id 0, counts as no match
            // and falls through to Liberation.
            if (typeface is null || typeface.GetGlyph(character) == 0)
            {
                var liberation = LiberationSans;
                // When Liberation is null the comparison null != 0 holds, so the result stays null
                // and the system lookup runs next.
                typeface = liberation?.GetGlyph(character) != 0 ? liberation : null;
            }
            if (typeface is null)
            {
                // An empty culture name passes no language, letting SkiaSharp choose any face that
                // carries the character.
                var culture = AppLanguage.Current.Name;
                typeface = SkiaSharp.SKFontManager.Default.MatchCharacter(
                    null, SkiaSharp.SKFontStyle.Normal, culture.Length > 0 ? [culture] : [], character);
            }
            if (typeface is null)
                return null;
            ushort id = typeface.GetGlyph(character);
            if (id == 0)
                return null;
            // A size of 1000 gives advances and outlines directly in the 1000-unit glyph space
            // that OutlineFont expects.
            using var font = new SkiaSharp.SKFont(typeface, 1000, 1, 0);
            var advances = new float[1];
            font.GetGlyphWidths([id], advances, default);
            using var path = font.GetGlyphPath(id);
            // A glyph with no path, such as a space, still returns its advance with an empty
            // outline.
            var vector = path is null ? new VectorPath { Elements = [], Filled = true } : PathOf(path, flipY: true);
            return new(vector, advances[0]);
        }
    }

    /// <summary>
    /// Reduces a glyph path to moves, lines, cubics and closes. Quadratics — and conics, by way of
    /// quadratics — are raised to cubics with the two-thirds control construction.
    /// </summary>
    public static VectorPath PathOf(SkiaSharp.SKPath path, bool flipY)
    {
        PdfPoint Map(SkiaSharp.SKPoint p) => new(p.X, flipY ? -p.Y : p.Y);
        var builder = new List<PathElement>();
        using var iterator = path.CreateRawIterator();
        var points = new SkiaSharp.SKPoint[4];
        // The raw iterator gives the previous end point as points[0], so Line takes points[1] and
        // Cubic takes points[1] to points[3].
        for (var verb = iterator.Next(points); verb != SkiaSharp.SKPathVerb.Done; verb = iterator.Next(points))
            switch (verb)
            {
                case SkiaSharp.SKPathVerb.Move:
                    builder.Add(PathElement.MoveTo(Map(points[0])));
                    break;
                case SkiaSharp.SKPathVerb.Line:
                    builder.Add(PathElement.LineTo(Map(points[1])));
                    break;
                case SkiaSharp.SKPathVerb.Quad:
                    builder.Add(Cubic(points[0], points[1], points[2], Map));
                    break;
                case SkiaSharp.SKPathVerb.Conic:
                    // The power of two splits the conic into 4 quadratics whose points chain end
                    // to start, so the loop steps by 2.
                    var converted = SkiaSharp.SKPath.ConvertConicToQuads(
                        points[0], points[1], points[2], iterator.ConicWeight(), 2);
                    for (var index = 0; index + 2 < converted.Length; index += 2)
                        builder.Add(Cubic(converted[index], converted[index + 1], converted[index + 2], Map));
                    break;
                case SkiaSharp.SKPathVerb.Cubic:
                    builder.Add(PathElement.CurveTo(Map(points[1]), Map(points[2]), Map(points[3])));
                    break;
                case SkiaSharp.SKPathVerb.Close:
                    builder.Add(PathElement.ClosePath);
                    break;
            }
        return new() { Elements = builder, Filled = true };
    }

    private static PathElement Cubic(
        SkiaSharp.SKPoint start, SkiaSharp.SKPoint control, SkiaSharp.SKPoint end,
        System.Func<SkiaSharp.SKPoint, PdfPoint> map)
    {
        // Each cubic control sits two-thirds of the way from an end point toward the quadratic
        // control, for example start 0, control 30 and end 60 give controls at 20 and 40.
        var control1 = new SkiaSharp.SKPoint(start.X + 2f / 3 * (control.X - start.X), start.Y + 2f / 3 * (control.Y - start.Y));
        var control2 = new SkiaSharp.SKPoint(end.X + 2f / 3 * (control.X - end.X), end.Y + 2f / 3 * (control.Y - end.Y));
        return PathElement.CurveTo(map(control1), map(control2), map(end));
    }

    /// <summary>
    /// The text as filled glyph outlines, starting at the baseline origin. A character no face
    /// can draw is skipped.
    /// </summary>
    public static VectorPath Outline(string text, double size, PdfPoint origin, string fontFamily = null)
    {
        var builder = new List<PathElement>();
        double x = origin.X, scale = size / 1000;
        foreach (var rune in text.EnumerateRunes())
        {
            var glyph = GlyphOf(rune.Value, fontFamily);
            if (glyph is null)
                continue;
            // Captured per glyph, since the local Map closure must not see x move on to the next
            // glyph.
            var left = x;
            foreach (var element in glyph.Path.Elements)
            {
                // Glyphs are stored flipped with y up, and subtracting from origin.Y flips them
                // back for a y-down page.
                PdfPoint Map(PdfPoint w) => new(left + w.X * scale, origin.Y - w.Y * scale);
                builder.Add(element.Type switch
                {
                    PathElement.Kind.Move => PathElement.MoveTo(Map(element.P1)),
                    PathElement.Kind.Line => PathElement.LineTo(Map(element.P1)),
                    PathElement.Kind.Curve => PathElement.CurveTo(Map(element.P1), Map(element.P2), Map(element.P3)),
                    _ => PathElement.ClosePath,
                });
            }
            // The pen advances even for glyphs with empty outlines, so spaces keep their width.
            x += glyph.Advance * scale;
        }
        return new VectorPath { Elements = builder, Filled = true };
    }

    /// <summary>How wide <see cref="Outline"/> puts the same text.</summary>
    public static double OutlineWidth(string text, double size, string fontFamily = null) =>
        text.EnumerateRunes().Sum(rune => GlyphOf(rune.Value, fontFamily)?.Advance ?? 0) * size / 1000;

    /// <summary>
    /// The pinned Liberation typeface, looked up once; a missing file is remembered as null too.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, SkiaSharp.SKTypeface> Typefaces = [];
}
