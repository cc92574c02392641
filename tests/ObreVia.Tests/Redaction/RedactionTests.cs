/*
 * Runs redaction end to end on PDFs built in the test. RedactionSearch finds pattern kinds and
 * words in page 0's text, and Marked turns areas into Redact markups. Redactor.ApplyMarks then
 * writes a copy, which is checked through PdfDocument for remaining text and picture pixels.
 * PdfFile and PdfUpdate build variant inputs for the metadata and flattening cases and inspect the
 * results at the object level. Each test starts from a fresh Sample.
 */
using System.Text;
using ObreVia.Engine;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Redaction;
using Xunit;

namespace ObreVia.Tests.Redaction;

/// <summary>Search, marks and the redacted copy, through the engine the way the app calls it, on PDFs the tests make.</summary>
public class RedactionTests
{
    /// <summary>
    /// Each of the first five lines holds one pattern for its kind. The last line serves the case,
    /// whole-word and digit options.
    /// </summary>
    private static readonly string[] Lines =
    [
        "Write to anna.berg@example.com today",
        "Call +44 20 7946 0958 after noon",
        "Visit https://www.example.org/redact now",
        "IBAN GB82 WEST 1234 5698 7654 32 here",
        "Card 4111 1111 1111 1111 expired",
        "Secret secretary SECRET in 2024 and 1999",
    ];

    /// <summary>Page 0: the lines above in Helvetica, 20 points apart from y 700 down. Page 1: a 200×200 point picture, 100×100 orange pixels.</summary>
    private static byte[] Sample()
    {
        using var document = new PdfDocument();
        document.InsertBlankPage(0, new PdfSize(612, 792));
        // Baselines fall at 700, 680, 660 and so on, so the IBAN line sits at 640 and the first
        // line at 700, starting at x 72.
        document.Draw(0, Lines.Select((line, i) => new PdfDocument.TextLine(line, new PdfPoint(72, 700 - 20 * i), 12)));
        var pixels = new PixelBuffer(100, 100);
        // The bytes go in as 0, 128, 255, 255, and ImageOn reads them back as red 255, green 128,
        // blue 0. The buffer is therefore ordered blue, green, red, alpha.
        for (int i = 0; i < pixels.Data.Length; i += 4)
        {
            (pixels.Data[i], pixels.Data[i + 1], pixels.Data[i + 2], pixels.Data[i + 3]) = (0, 128, 255, 255);
        }
        document.InsertImagePage(1, new PdfSize(200, 200), null, pixels);
        return document.Data();
    }

    /// <summary>
    /// Only page 0 is searched.
    /// </summary>
    private static List<RedactionMatch> Find(PdfDocument document, string words, params RedactionFind[] kinds)
        => RedactionSearch.Find(document, 0, new RedactionQuery(RedactionQuery.SplitWords(words), kinds.ToHashSet()));

    /// <summary>Marks the areas as the app does, one Redact markup each, and returns the file with them.</summary>
    private static byte[] Marked(byte[] data, params RedactionArea[] areas)
    {
        using var document = new PdfDocument(data);
        foreach (var area in areas)
        {
            // AddRedactionMark reports whether the mark was added, and the test requires every one
            // to succeed.
            Assert.True(document.AddRedactionMark(new Markup(Markup.Kind.Redact, RedactionMarks.OutlineColor) { Rects = [area.Rect] }, area.Page, ""));
        }
        return document.Data();
    }

    [Fact]
    public void FindsEachPatternKind()
    {
        using var document = new PdfDocument(Sample());
        // Empty words means only the pattern kinds are searched for.
        var found = Find(document, "", RedactionFind.Email, RedactionFind.Phone, RedactionFind.WebAddress, RedactionFind.Iban, RedactionFind.CardNumber);
        Assert.Equal(
            [
                (RedactionFind.Email, "anna.berg@example.com"),
                (RedactionFind.Phone, "+44 20 7946 0958"),
                (RedactionFind.WebAddress, "https://www.example.org/redact"),
                (RedactionFind.Iban, "GB82 WEST 1234 5698 7654 32"),
                (RedactionFind.CardNumber, "4111 1111 1111 1111"),
            ],
            found.Select(match => (match.Kind, match.Text)));
        Assert.All(found, match => Assert.NotEmpty(match.Rects));
    }

    [Fact]
    public void FindsWordsWithCaseWholeWordAndDigitOptions()
    {
        using var document = new PdfDocument(Sample());
        string[] Texts(string words, params RedactionFind[] kinds) => [.. Find(document, words, kinds).Select(match => match.Text)];

        // With no options the search ignores case and matches inside words, so "secretary" yields
        // "secret". Every word match has kind Words, as the last assert checks.
        Assert.Equal(["Secret", "secret", "SECRET"], Texts("secret"));
        // Whole-word matching drops the "secret" inside "secretary".
        Assert.Equal(["Secret", "SECRET"], Texts("secret", RedactionFind.Words));
        Assert.Equal(["SECRET"], Texts("SECRET", RedactionFind.Words, RedactionFind.Case));
        // With Digits each 0 in the query stands for any digit, so "0000 and 0000" matches the two
        // four-digit numbers with "and" between them.
        Assert.Equal(["2024 and 1999"], Texts("0000 and 0000", RedactionFind.Digits));
        // Without Digits the zeros are literal and nothing matches.
        Assert.Empty(Texts("0000 and 0000"));
        Assert.All(Find(document, "secret"), match => Assert.Equal(RedactionFind.Words, match.Kind));
    }

    [Fact]
    public void TextUnderAMarkGoesAndTextBesideItStays()
    {
        byte[] data;
        using (var document = new PdfDocument(Sample()))
        {
            RedactionMatch iban = Assert.Single(Find(document, "", RedactionFind.Iban));
            data = Marked(Sample(), [.. iban.Rects.Select(rect => new RedactionArea(0, rect))]);
        }

        RedactionResult result = Redactor.ApplyMarks(data, null, new RedactionOptions());

        using var copy = new PdfDocument(result.Data);
        string text = copy.PageText(0);
        Assert.DoesNotContain("GB82", text);
        Assert.DoesNotContain("5698", text);
        // Text on the same line beside the mark survives, so removal works per character, not per
        // line.
        Assert.Contains("IBAN", text);
        Assert.Contains("here", text);
        Assert.Contains("anna.berg@example.com", text);
        Assert.False(copy.HasRedactionMarks);
        Assert.Equal(1, result.Areas);
        // The IBAN has 22 characters besides its spaces, which is the least the report may count
        // as removed.
        Assert.True(result.Report.CharactersRemoved >= 22, result.Report.ToString());
        // Helvetica text can be cut directly, so no page needs flattening.
        Assert.Equal(0, result.Report.PagesFlattened);
    }

    [Fact]
    public void ImagePixelsUnderAMarkAreBlanked()
    {
        // The lower left quarter of the 200×200 page is the lower left 50×50 pixels of the picture.
        byte[] data = Marked(Sample(), new RedactionArea(1, new PdfRect(0, 0, 100, 100)));

        RedactionResult result = Redactor.ApplyMarks(data, null, new RedactionOptions());

        // The picture and its soft mask.
        Assert.NotEqual(0, result.Report.ImagesChanged);
        using var copy = new PdfDocument(result.Data);
        var (width, color) = ImageOn(copy, 1);
        // The width is still 100, so the pixels are blanked in place rather than the picture being
        // cropped or resampled.
        Assert.Equal(100, width);
        Assert.Equal((0, 0, 0), color(10, 90));      // bottom left, under the mark
        Assert.Equal((255, 128, 0), color(90, 10));  // top right
        Assert.Equal((255, 128, 0), color(10, 10));  // top left
    }

    /// <summary>The first picture on a page as pdfium decodes it: its width and its pixels, rows from the top.</summary>
    private static unsafe (int Width, Func<int, int, (int R, int G, int B)> Color) ImageOn(PdfDocument document, int index)
        => document.WithPage(index, page =>
        {
            // Pdfium page object type 3 is an image object; text and paths are skipped.
            for (int i = 0; i < Native.FPDFPage_CountObjects(page.Handle); i++)
            {
                nint image = Native.FPDFPage_GetObject(page.Handle, i);
                if (Native.FPDFPageObj_GetType(image) != 3)
                {
                    continue;
                }
                // The bitmap belongs to this code and is destroyed in finally, even after the
                // return.
                nint bitmap = RedactionNative.ImageBitmap(image);
                try
                {
                    int width = RedactionNative.BitmapWidth(bitmap), height = RedactionNative.BitmapHeight(bitmap);
                    int stride = RedactionNative.BitmapStride(bitmap);
                    // FPDFBitmap_Gray 1, BGR 2, BGRx 3, BGRA 4.
                    int format = RedactionNative.BitmapFormat(bitmap), size = format switch { 1 => 1, 2 => 3, _ => 4 };
                    // The pixels are copied out before the bitmap is destroyed, because the
                    // returned function is called after that.
                    byte[] bytes = new Span<byte>(RedactionNative.BitmapBuffer(bitmap), stride * height).ToArray();
                    return (width, (Func<int, int, (int, int, int)>)((x, y) =>
                    {
                        // stride is the byte length of a row, and size is the bytes per pixel from
                        // the format. For BGRA at (10, 90) the offset is 90 × stride + 40.
                        int at = y * stride + x * size;
                        // Grey repeats its one byte for all three channels; colour formats store
                        // blue first, so the order is reversed.
                        return size == 1 ? (bytes[at], bytes[at], bytes[at]) : (bytes[at + 2], bytes[at + 1], bytes[at]);
                    }));
                }
                finally
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            // Reached only when the page has no image object.
            throw new InvalidOperationException("No picture on the page.");
        });

    [Fact]
    public void HiddenInformationGoesOnlyWhenAsked()
    {
        // The sample with document properties and an XMP packet, written by the object layer.
        PdfFile file = PdfFile.Open(Sample(), null);
        // The update adds an XMP stream to a copy of the catalog and creates a new Info object.
        // PdfRewrite then writes a whole file from the update's view of every object, with that
        // Info in the trailer.
        var update = new PdfUpdate(file);
        var root = (PdfReference)file.Trailer["Root"]!;
        var catalog = ((PdfDictionary)file.Get(root)!).Copy();
        catalog["Metadata"] = update.Add(new PdfStream(new PdfDictionary { ["Type"] = new PdfName("Metadata"), ["Subtype"] = new PdfName("XML") },
            Encoding.UTF8.GetBytes("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><dc:creator>Anna Berg</dc:creator></x:xmpmeta>")));
        update.Set(root, catalog);
        var info = update.Add(new PdfDictionary { ["Author"] = PdfString.FromText("Anna Berg"), ["Title"] = PdfString.FromText("Salaries") });
        byte[] data = new PdfRewrite(number => update.Get(new PdfReference(number, 0))).Write(new PdfDictionary { ["Root"] = root, ["Info"] = info });
        // The area's lower left corner is at x 70, y 695, just left of and below where the first
        // line starts at x 72, y 700.
        data = Marked(data, new RedactionArea(0, new PdfRect(70, 695, 30, 15)));

        // Both runs use the same marked file; only RemoveHiddenInformation differs.
        byte[] kept = Redactor.ApplyMarks(data, null, new RedactionOptions()).Data;
        RedactionResult removed = Redactor.ApplyMarks(data, null, new RedactionOptions { RemoveHiddenInformation = true });

        using (var copy = new PdfDocument(kept))
        {
            Assert.Equal("Anna Berg", copy.MetaText("Author"));
        }
        Assert.True(removed.Report.HiddenInformationRemoved);
        using (var copy = new PdfDocument(removed.Data))
        {
            Assert.True(string.IsNullOrEmpty(copy.MetaText("Author")));
            Assert.True(string.IsNullOrEmpty(copy.Title));
        }
        // The raw bytes are searched as well, beyond what pdfium reports through MetaText.
        Assert.DoesNotContain("Anna Berg", Encoding.Latin1.GetString(removed.Data));
        PdfFile cleaned = PdfFile.Open(removed.Data, null);
        // At object level the trailer has no Info and the catalog has no Metadata.
        Assert.Null(cleaned.Trailer["Info"]);
        Assert.Null(cleaned.Catalog!["Metadata"]);
    }

    [Fact]
    public void PageWhoseTextCannotBeCutIsFlattenedAndRetried()
    {
        // A line in a font without a /Subtype: pdfium shows it as Helvetica, but the redactor cannot place its characters.
        byte[] sample = Sample();
        PdfFile file = PdfFile.Open(sample, null);
        var update = new PdfUpdate(file);
        PdfReference pageReference = file.Pages()[0];
        var page = ((PdfDictionary)file.Get(pageReference)!).Copy();
        var resources = ((PdfDictionary)file.Resolve(page["Resources"])!).Copy();
        // The page may have no Font dictionary yet, in which case a new one is made.
        var fonts = (file.Resolve(resources["Font"]) as PdfDictionary)?.Copy() ?? new PdfDictionary();
        fonts["FX"] = new PdfDictionary { ["Type"] = new PdfName("Font"), ["BaseFont"] = new PdfName("Helvetica") };
        resources["Font"] = fonts;
        page["Resources"] = resources;
        var odd = update.Add(new PdfStream(new PdfDictionary(), "BT /FX 12 Tf 72 500 Td (Hidden words stay apart) Tj ET"u8.ToArray()));
        // Contents may be a single reference or an array. The new unfiltered stream is appended
        // after the existing parts either way.
        page["Contents"] = new PdfArray([.. file.Resolve(page["Contents"]) is PdfArray parts ? parts.Items : [page["Contents"]!], odd]);
        update.Set(pageReference, page);
        // The changed page is saved as an incremental update on the sample.
        byte[] data = update.Save(out _);
        using (var before = new PdfDocument(data))
        {
            // Pdfium extracts the line, so the text exists on the page before redaction.
            Assert.Contains("Hidden words stay apart", before.PageText(0));
        }
        // Over "Hidden" only.
        data = Marked(data, new RedactionArea(0, new PdfRect(70, 496, 42, 14)));

        RedactionResult result = Redactor.ApplyMarks(data, null, new RedactionOptions());

        // Exactly one page was flattened. The asserts below show that after the retry only the
        // covered word is gone and the rest of the page's text can still be extracted.
        Assert.Equal(1, result.Report.PagesFlattened);
        using var copy = new PdfDocument(result.Data);
        string text = copy.PageText(0);
        Assert.DoesNotContain("Hidden", text);
        Assert.Contains("apart", text);
        Assert.Contains("anna.berg@example.com", text);
    }
}
