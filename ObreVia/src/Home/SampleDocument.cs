using ObreVia.Create;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using SkiaSharp;

namespace ObreVia.Home;

/// <summary>
/// The built-in sample: three pages of text and a scanned page, made by drawing pages and
/// inserting them into a new document.
/// </summary>
public static class SampleDocument
{
    // Where the lines of the fields on page one sit, measured from the bottom of the page.
    public const double FieldsY = 230;
    public const double SignatureY = 150;
    private const double Left = 64;

    /// <summary> Open the sample as though the user had opened a file . </summary>
    public static DocumentWindow Open() => DocumentOpener.OpenNew(Make(), Strings.Sample_Name);

    /// <summary> The scanned page alone - what "Add a sample scanned page" adds . </summary>
    public static DocumentWindow OpenScan()
    {
        using var full = Make();
        // The scanned page is the last page of the full sample. It is extracted before the full
        // document is disposed.
        return DocumentOpener.OpenNew(full.Extract([full.PageCount - 1]), Strings.Sample_Name);
    }

    public static PdfDocument Make()
    {
        var size = PaperSize.Standard;
        var document = new PdfDocument();
        // The three text pages come first, so the scanned page inserted at index 3 is always the
        // last one.
        for (var i = 0; i < 3; i++)
            document.InsertBlankPage(i, size);

        Page(document, 0, size, [
            (Text("Sample_Title"), 26, true),
            (Text("Sample_Intro"), 12, false),
            ("", 12, false),
            (Text("Sample_Step1"), 12, false),
            (Text("Sample_Step2"), 12, false),
            (Text("Sample_Step3"), 12, false),
            (Text("Sample_Step4"), 12, false),
            (Text("Sample_Step5"), 12, false),
            (Text("Sample_Step6"), 12, false),
            (Text("Sample_Step7"), 12, false),
            (Text("Sample_Step8"), 12, false),
            (Text("Sample_Step9"), 12, false),
        ], labels:
        [
            (Text("Sample_Name_Field"), Left, FieldsY),
            (Text("Sample_Date_Field"), 324, FieldsY),
            (Text("Sample_Signature_Field"), Left, SignatureY),
        ], lines:
        [
            (new PdfPoint(Left, FieldsY), new PdfPoint(284, FieldsY)),
            (new PdfPoint(324, FieldsY), new PdfPoint(484, FieldsY)),
            (new PdfPoint(Left, SignatureY), new PdfPoint(364, SignatureY)),
        ]);

        Page(document, 1, size, [
            (Text("Sample_PageTwo"), 22, true),
            (Text("Sample_PageTwoMove"), 12, false),
            (Text("Sample_PageTwoDrop"), 12, false),
        ]);

        Page(document, 2, size, [
            (Text("Sample_PageThree"), 22, true),
            (Text("Sample_PageThreeRotate"), 12, false),
        ]);

        var scan = ScannedPage(size, [
            (Text("Sample_ScanTitle"), 22, true),
            (Text("Sample_ScanText"), 12, false),
            (Text("Sample_ScanSearch"), 12, false),
            ("Invoice 2026-117, Total CHF 1,980.00", 12, false),
        ]);
        document.InsertImagePage(3, scan.PageSize, scan.Jpeg, scan.Pixels);
        return document;
    }

    /// <summary>
    /// The text of a resource in this culture if Helvetica can write it, otherwise the text of
    /// the invariant culture, or the resource's name where there is none.
    /// </summary>
    private static string Text(string name)
    {
        // A resource that is missing shows its own name rather than nothing.
        var here = Strings.ResourceManager.GetString(name, System.Globalization.CultureInfo.CurrentUICulture) ?? name;
        // Text that Helvetica cannot write falls back to the invariant culture.
        return TextStamp.FitsHelvetica(here) ? here
            : Strings.ResourceManager.GetString(name, System.Globalization.CultureInfo.InvariantCulture) ?? name;
    }

    private static void Page(PdfDocument document, int index, PdfSize size,
        (string Text, double Size, bool Bold)[] items,
        (string Text, double X, double Y)[]? labels = null,
        (PdfPoint From, PdfPoint To)[]? lines = null)
    {
        // This leaves a margin of 64 on each side, matching Left.
        var width = size.Width - 128;
        // The first line starts an inch below the top. y counts down from the top of the page.
        var y = size.Height - 72;
        var drawn = new List<PdfDocument.TextLine>();
        foreach (var (item, fontSize, bold) in items)
        {
            // An empty item leaves a gap of 12 points and draws nothing.
            if (item.Length == 0) { y -= 12; continue; }
            foreach (var line in Wrap(item, width, s => Width(s, fontSize, bold)))
            {
                // The baseline drops by the font size before the line is drawn, and by a further
                // quarter of it after.
                y -= fontSize;
                drawn.Add(new PdfDocument.TextLine(line, new PdfPoint(Left, y), fontSize, bold));
                y -= fontSize * 0.25;
            }
            // Text larger than 16 points is followed by 0.7 of its size. Smaller text is followed
            // by 7 points.
            y -= fontSize > 16 ? fontSize * 0.7 : 7;
        }

        // The labels sit just below their lines, as text of the page itself.
        foreach (var (text, x, labelY) in labels ?? [])
            drawn.Add(new PdfDocument.TextLine(text, new PdfPoint(x, labelY - 12), 10, false));

        document.Draw(index, drawn, lines);
    }

    /// <summary>The font the sample's own text is written in, if there is one . </summary>
    private static readonly Lazy<FontFace?> Sans = new(() => LoadFont("LiberationSans-Regular.ttf"));
    private static readonly Lazy<FontFace?> SansBold = new(() => LoadFont("LiberationSans-Bold.ttf"));

    private static FontFace? LoadFont(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "fonts", name);
        try { return File.Exists(path) ? FontFace.Load(File.ReadAllBytes(path)) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>The width of <paramref name="text"/> in the sample's font at that size . </summary>
    private static double Width(string text, double fontSize, bool bold)
    {
        var font = bold ? SansBold.Value : Sans.Value;
        // Without the bundled font, the width is estimated from the character count. At 12 points,
        // 10 regular characters count as 66.
        return font?.Width(text, fontSize) ?? text.Length * fontSize * (bold ? 0.6 : 0.55);
    }

    private static IEnumerable<string> Wrap(string text, double width, Func<string, double> measure)
    {
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            // The first word of a line is always taken, so a word wider than the width stays alone
            // on its own line and is never split.
            if (line.Length > 0 && measure(candidate) > width)
            {
                yield return line;
                line = word;
            }
            else line = candidate;
        }
        // Text with no words yields nothing rather than an empty line.
        if (line.Length > 0) yield return line;
    }

    /// <summary>
    /// Marks up page one so that several kinds of markup can be seen on it.
    /// </summary>
    public static void AddDemoMarkup(DocumentEditor editor)
    {
        // Without the geometry of page one, no markup is added at all.
        if (editor.Pdf.Geometry(0) is not { } geometry) return;

        // The rectangles of a sentence on page one, found by searching for its start.
        List<PdfRect> RectsOf(string resource)
        {
            var text = Text(resource);
            // Only the first 40 characters are searched for. The range is then clipped so it
            // cannot run past the last character of page one.
            var found = editor.Pdf.Search(text[..Math.Min(text.Length, 40)]).FirstOrDefault();
            // An empty result means the sentence was not found, so no markup is added for it.
            return found.IsEmpty ? [] : editor.Pdf.TextRects(0,
                new CharRange(found.Start, Math.Min(text.Length, editor.Pdf.CharacterCount(0) - found.Start)));
        }

        // Highlight, underline, and strike through, each over its own sentence .
        foreach (var (resource, kind) in new[]
        {
            ("Sample_Step2", Markup.Kind.Highlight),
            ("Sample_Step3", Markup.Kind.Underline),
            ("Sample_Step7", Markup.Kind.Strikeout),
        })
        {
            var rects = RectsOf(resource);
            if (rects.Count > 0)
                editor.Add(new Markup(kind, ToolStyles.Style(Tools.ForMarkup(kind)).Color) { Rects = rects }, 0);
        }

        // A pen ellipse around step four, drawn as one stroke.
        if (RectsOf("Sample_Step4").Aggregate(PdfRect.Null, (union, rect) => union.Union(rect)) is { IsNull: false } stepFour)
        {
            // A negative inset grows the box, leaving room between the ellipse and the text.
            var box = stepFour.Inset(-16, -10);
            // There are 49 points over 48 steps, so the last point is at 2π and the ellipse closes
            // on its first point.
            var stroke = Enumerable.Range(0, 49).Select(i =>
            {
                var angle = i / 48.0 * 2 * Math.PI;
                return new PdfPoint(box.MidX + box.Width / 2 * Math.Cos(angle),
                                    box.MidY + box.Height / 2 * Math.Sin(angle));
            }).ToList();
            editor.Add(new Markup(Markup.Kind.Ink, Palette.Ink) { LineWidth = 2, Strokes = [stroke] }, 0);
        }

        // A rectangle around step eight, with an arrow coming into it.
        if (RectsOf("Sample_Step8").Aggregate(PdfRect.Null, (union, rect) => union.Union(rect)) is { IsNull: false } signature)
        {
            var box = signature.Inset(-6, -5);
            editor.Add(new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [box] }, 0);
            editor.Add(new Markup(Markup.Kind.Arrow, Palette.Red)
            {
                Strokes =
                [
                    [
                        new PdfPoint(Math.Min(box.MaxX + 60, geometry.Box.MaxX - 12), box.MaxY + 44),
                        new PdfPoint(box.MaxX - 24, box.MaxY + 4),
                    ]
                ]
            }, 0);
        }

        // A name typed above the name and date fields, once in Latin and once in Greek letters.
        foreach (var (name, x) in new[] { ("Daniel Weber", 66.0), ("Δανιήλ", 330.0) })
        {
            const double size = 14;
            // The field lines are measured from the bottom of the page, but this point is measured
            // from the top. Subtracting from the displayed height flips it, and the 6 lifts the
            // baseline a little above the line.
            var point = new PdfPoint(x, geometry.DisplaySize.Height - FieldsY - 6);
            var width = TextStamp.Width(name, size);
            var markup = new Markup(Markup.Kind.Text, Palette.Black)
            {
                Text = name,
                FontSize = size,
                Rects =
                [
                    geometry.ToPage(new PdfRect(x, point.Y - 0.905 * size,
                        width, 1.149 * size))
                ]
            };
            // The typed name is given its drawn content along with the markup, on page one.
            editor.Add(markup, 0, TextStamp.Content(name,
                [new StampContent.Line(name, point)]));
        }

        // An ordinary note - not part of the legend, only here to be opened .
        {
            var note = new Markup(Markup.Kind.Note, Palette.Yellow)
            {
                Text = "A note",
                Rects = [geometry.ToPage(new PdfRect(520, 140, 22, 22))]
            };
            editor.Add(note, 0);
        }
    }

    /// <summary>
    /// A page that has been scanned - drawn as a grey image, with no text in it until it is
    /// recognised.
    /// </summary>
    public static ImagePage ScannedPage(PdfSize size, (string Text, double Size, bool Bold)[] lines)
    {
        // The scan is rendered at 200 pixels per inch of paper, so a page 612 points wide becomes
        // 612 / 72 * 200 = 1700 pixels.
        var pixels = (int)(size.Width / 72 * 200);
        var rows = (int)(size.Height / 72 * 200);
        using var bitmap = new SKBitmap(new SKImageInfo(pixels, rows, SKColorType.Gray8, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            // Paper is not white, and the scan is a little askew - the way a page that has
            // been fed through a scanner by hand is .
            canvas.Clear(new SKColor(0xf7, 0xf7, 0xf7));
            canvas.RotateDegrees(-0.35f, pixels / 2f, rows / 2f);
            // After this scale, everything below is drawn in PDF points and lands at 200 dpi in
            // the bitmap. The tilt above is applied around the bitmap centre, in pixels.
            canvas.Scale(200f / 72);
            using var serif = Serif(false);
            using var serifBold = Serif(true);
            using var ink = new SKPaint { Color = new SKColor(0x1f, 0x1f, 0x1f), IsAntialias = true };
            double y = 72;
            foreach (var (line, lineSize, bold) in lines)
            {
                using var font = new SKFont(bold ? serifBold : serif, (float)lineSize) { Subpixel = true };
                var step = font.Spacing;
                var wrapped = Wrap(line, size.Width - 128, s => font.MeasureText(s)).ToList();
                // Skia's ascent is negative, so subtracting it moves the first baseline down by
                // the height of the tallest glyph below y.
                var at = y - font.Metrics.Ascent;
                foreach (var row in wrapped)
                {
                    canvas.DrawText(row, (float)Left, (float)at, SKTextAlign.Left, font, ink);
                    at += step;
                }
                // A title line advances by twice its size. Other text advances by its wrapped rows
                // plus a gap of 10 points.
                y += lineSize > 16 ? lineSize * 2 : wrapped.Count * step + 10;
            }
        }
        using var flattened = SKImage.FromBitmap(bitmap);
        using var jpeg = flattened.Encode(SKEncodedImageFormat.Jpeg, 80);
        // Only the JPEG is kept. The bitmap and image are disposed when this method returns.
        return new ImagePage(jpeg.ToArray(), null, size);
    }

    /// <summary>The bundled serif face, else the computer's serif face, else the default one . </summary>
    private static SKTypeface Serif(bool bold)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "fonts", bold ? "LiberationSerif-Bold.ttf" : "LiberationSerif-Regular.ttf");
        // A file that exists but cannot be read as a face falls through to the system serif.
        if (File.Exists(bundled) && SKTypeface.FromFile(bundled) is { } typeface) return typeface;
        // If no serif family is found, the default typeface is used, so a face is always returned.
        return SKTypeface.FromFamilyName("serif", bold? SKFontStyle.Bold : SKFontStyle.Normal) ?? SKTypeface.Default;
    }
}
