/*
 * Builds small PDFs in memory and opens them with PdfDocument to check each engine job. TwoPages
 * makes its PDF through the engine itself, while Handmade writes PDF objects and a cross-reference
 * table by hand for cases the engine does not produce, such as encryption and form fields. Each
 * test owns its document through using. It checks edits either on the same instance or by
 * reopening the bytes that Data() returns, which shows the changes survive saving.
 */
using System.Text;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Text;
using Xunit;

namespace ObreVia.Tests.Engine;

/// <summary>The engine's jobs through PdfDocument, on PDFs the tests make.</summary>
public class PdfDocumentTests
{
    /// <summary>Two pages, 612×792 and 300×400, each with a line of Helvetica.</summary>
    private static byte[] TwoPages()
    {
        // Pages are inserted at index 0 and then 1, so the smaller page follows the first.
        // TextLine positions are baselines in PDF space, where y grows upward from the bottom of
        // the page.
        using var document = new PdfDocument();
        document.InsertBlankPage(0, new PdfSize(612, 792));
        document.InsertBlankPage(1, new PdfSize(300, 400));
        document.Draw(0, [new PdfDocument.TextLine("Hello ObreVia world", new PdfPoint(72, 700), 14)]);
        document.Draw(1, [new PdfDocument.TextLine("Second page", new PdfPoint(40, 300), 12)]);
        // Data() is read before the using disposes the document, so callers get bytes they can
        // reopen on their own.
        return document.Data();
    }

    /// <summary>A PDF written by hand from its objects (1 is the catalog), with a correct xref.</summary>
    internal static byte[] Handmade(string trailer, params string[] objects)
    {
        // Latin-1 encodes every char as one byte, so StringBuilder lengths are also byte offsets,
        // which is what the xref must hold. Objects are numbered from 1 in the order given, so the
        // first string is the catalog named by /Root 1 0 R.
        var text = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the "N 0 obj" header, because an xref entry must point at
            // the header, not the body.
            offsets.Add(text.Length);
            text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = text.Length;
        // The section starts at object 0, the free-list head with generation 65535, so it holds
        // objects.Length + 1 entries. Each entry is 20 bytes. The first object follows the 9-byte
        // "%PDF-1.7\n", so its entry is "0000000009 00000 n \n".
        text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(offset => text.Append($"{offset:D10} 00000 n \n"));
        // Extra trailer keys are spliced in before ">>". startxref gives the offset of the "xref"
        // keyword, which was recorded before it was written.
        text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R {trailer} >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>
    /// Writes a PDF hex string, so the bytes 1 and 2 become "&lt;0102&gt;".
    /// </summary>
    private static string Hex(byte[] bytes) => "<" + Convert.ToHexString(bytes) + ">";

    [Fact]
    public void OpensAndReadsPages()
    {
        using var document = new PdfDocument(TwoPages());
        Assert.Equal(2, document.PageCount);
        Assert.Equal(new PdfSize(612, 792), document.DisplaySize(0));
        Assert.Equal(new PdfSize(300, 400), document.DisplaySize(1));
    }

    [Fact]
    public void RefusesGarbageAndWrongPassword()
    {
        // Bytes that are not a PDF fail with PdfError.Damaged on the thrown PdfException.
        Assert.Equal(PdfError.Damaged,
            Assert.Throws<PdfException>(() => new PdfDocument("not a pdf at all"u8)).Error);

        // The standard security handler mixes the first /ID entry into the key. The trailer's /ID
        // must therefore match the id given to CreateRc4, or no password would open the file.
        byte[] id = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        (_, PdfDictionary encrypt) = StandardSecurity.CreateRc4("secret", "owner", id);
        // Object 4 is the encryption dictionary, rebuilt by hand from the O and U values that
        // CreateRc4 computed. None of the other objects holds a string or stream, so only the
        // password check matters here.
        byte[] locked = Handmade($"/Encrypt 4 0 R /ID [{Hex(id)} {Hex(id)}]",
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            $"<< /Filter /Standard /V 2 /R 3 /Length 128 /P -4 /O {Hex(((PdfString)encrypt["O"]!).Bytes)} /U {Hex(((PdfString)encrypt["U"]!).Bytes)} >>");
        Assert.Equal(PdfError.PasswordRequired,
            Assert.Throws<PdfException>(() => new PdfDocument(locked, "wrong")).Error);
        // "secret" was passed to CreateRc4 as the user password, so it opens the file, while
        // "wrong" above is refused.
        using var opened = new PdfDocument(locked, "secret");
        Assert.Equal(1, opened.PageCount);
    }

    [Fact]
    public void RendersTextAndAHighlight()
    {
        using var document = new PdfDocument(TwoPages());
        // Display space runs down from the top: the baseline at y 700 is 92 points down.
        var area = new PdfRect(60, 60, 200, 50);
        PixelBuffer before = document.Render(0, area, 1)!;
        Assert.Contains(Enumerable.Range(0, before.Width), x => before.Color(x, 30).R < 100);
        Assert.Equal((255, 255, 255), before.Color(5, 5));

        // The highlight rect is in PDF space and covers y 690 to 720. Pixel (10, 15) is display
        // (70, 75), which is PDF y 717 and x 70. That point is inside the highlight and left of
        // the first glyph, so only the yellow shows there.
        Assert.True(document.Add(new Markup(Markup.Kind.Highlight, Palette.Yellow)
            { Rects = [new PdfRect(65, 690, 190, 30)] }, 0));
        PixelBuffer after = document.Render(0, area, 1)!;
        (int r, int g, int b) = after.Color(10, 15);
        Assert.True(r > 200 && g > 150 && b < 100, $"{r} {g} {b}");
    }

    [Fact]
    public void ReadsAndSearchesText()
    {
        using var document = new PdfDocument(TwoPages());
        Assert.Contains("Hello ObreVia world", document.PageText(0));
        // Search without a page looks at every page and ignores case. It finds one match, because
        // "Second page" holds no "obrevia". Text returns the characters as the page has them.
        CharRange found = Assert.Single(document.Search("obrevia"));
        Assert.Equal("ObreVia", document.Text(0, found));
        Assert.Empty(document.Search("obrevia", 0, matchCase: true));
        Assert.Single(document.TextRects(0, found));
        Assert.Equal("Second page", document.PageText(1).Trim());
        // BoundedText takes a rect in PDF space. The rect 60–360 by 690–720 contains the line
        // whose baseline is at 700.
        Assert.Equal("Hello ObreVia world", document.BoundedText(0, new PdfRect(60, 690, 300, 30)).Trim());
    }

    [Fact]
    public void WritesRecognisedWordsAsInvisibleText()
    {
        using var document = new PdfDocument(TwoPages());
        // Words are keyed by page index. Each word runs from a start to an end baseline point in
        // PDF space and has a height.
        document.AddInvisibleText(new Dictionary<int, List<RecognizedWord>>
        {
            [1] = [new RecognizedWord("Scanned", new PdfPoint(40, 100), new PdfPoint(140, 100), 20)],
        });
        CharRange found = Assert.Single(document.Search("scanned", 1));
        PdfRect box = Assert.Single(document.TextRects(1, found));
        // The found box spans the baseline from x 40 to 140 and rises by the word's height of 20,
        // so it runs from y 100 to 120.
        Assert.Equal((40, 100, 140, 120), (Math.Round(box.MinX), Math.Round(box.MinY), Math.Round(box.MaxX), Math.Round(box.MaxY)));
        // Page 1 is 400 high, so display y 280 to 300 is PDF y 120 down to 100, exactly the word's
        // box. Row 10 crosses its middle and must be all white, because the text is not drawn.
        PixelBuffer pixels = document.Render(1, new PdfRect(40, 280, 100, 20), 1)!;
        Assert.All(Enumerable.Range(0, pixels.Width), x => Assert.Equal((255, 255, 255), pixels.Color(x, 10)));
    }

    [Fact]
    public void AddsMovesRecoloursAndRemovesAnnotations()
    {
        using var document = new PdfDocument(TwoPages());
        Assert.True(document.Add(new Markup(Markup.Kind.Rectangle, Palette.Red) { Rects = [new PdfRect(100, 100, 50, 40)] }, 0));
        PageAnnotation box = Assert.Single(document.Annotations(0));
        Assert.Equal(Markup.Kind.Rectangle, box.Markup!.Type);

        // The box was 100 by 100, 50 by 40. Moving it to 300 by 400, 60 by 30 gives MaxY 430, and
        // the markup's own rects move with it. The precision argument compares to one decimal
        // place.
        document.MoveAnnotation(0, box.Index, new PdfRect(300, 400, 60, 30));
        box = Assert.Single(document.Annotations(0));
        Assert.Equal(300, box.Rect.MinX, 1);
        Assert.Equal(430, box.Rect.MaxY, 1);
        Assert.Equal(300, box.Markup!.Rects[0].MinX, 1);

        Assert.True(document.RecolorAnnotation(0, box.Index, Palette.Blue));
        Assert.True(Palette.Matches(Palette.Blue, Assert.Single(document.Annotations(0)).Markup!.Color));

        document.RemoveAnnotation(0, box.Index);
        Assert.Empty(document.Annotations(0));
    }

    [Fact]
    public void RedactionMarksKeepTheirLookAndGoTogether()
    {
        using var document = new PdfDocument(TwoPages());
        // The last argument labels the mark. RecolorAnnotation refuses a redaction mark and
        // returns false, but MoveAnnotation still moves it.
        Assert.True(document.AddRedactionMark(new Markup(Markup.Kind.Redact, Palette.Red) { Rects = [new PdfRect(70, 695, 100, 20)] }, 0, "mark"));
        PageAnnotation mark = Assert.Single(document.Annotations(0));
        Assert.True(mark.IsRedactionMark);
        Assert.False(document.RecolorAnnotation(0, mark.Index, Palette.Blue));
        document.MoveAnnotation(0, mark.Index, new PdfRect(80, 600, 100, 20));
        // RedactionMarks reports page and rect in PDF space, so the moved mark is found at 80, 600
        // on page 0.
        var area = Assert.Single(document.RedactionMarks());
        Assert.Equal((0, 80.0, 600.0), (area.Page, Math.Round(area.Rect.MinX), Math.Round(area.Rect.MinY)));
        Assert.True(document.HasRedactionMarks);
        document.RemoveRedactionMarks();
        Assert.False(document.HasRedactionMarks);
    }

    [Fact]
    public void RotatesMovesDeletesAndImportsPages()
    {
        using var document = new PdfDocument(TwoPages());
        // A quarter turn swaps the display size. The pages then go: move gives [Second, Hello],
        // and importing at 1 gives [Second, imported Hello, rotated Hello]. Deleting 0 and 2
        // leaves the imported page, unrotated at 612 by 792, even though its source document was
        // already disposed.
        document.Rotate([0], 1);
        Assert.Equal(new PdfSize(792, 612), document.DisplaySize(0));
        document.Move([1], 0);
        Assert.Equal("Second page", document.PageText(0).Trim());
        using (var other = new PdfDocument(TwoPages()))
        {
            document.ImportPages(other, [0], 1);
        }
        Assert.Equal(3, document.PageCount);
        Assert.Contains("Hello ObreVia", document.PageText(1));
        document.Delete([0, 2]);
        Assert.Equal(1, document.PageCount);
        Assert.Equal(new PdfSize(612, 792), document.DisplaySize(0));
    }

    [Fact]
    public void SavesIncrementallyAndReopens()
    {
        byte[] original = TwoPages();
        byte[] saved;
        using (var document = new PdfDocument(original))
        {
            document.Add(new Markup(Markup.Kind.Note, Palette.Yellow) { Rects = [new PdfRect(20, 20, 20, 20)], Text = "kept" }, 1);
            saved = document.Data();
        }
        // An incremental save appends its update, so the original bytes must stay unchanged at the
        // start of the saved file.
        Assert.True(saved.Length > original.Length);
        Assert.Equal(original, saved[..original.Length]);
        using var reopened = new PdfDocument(saved);
        // The note's Text comes back as the annotation's Contents after reopening.
        Assert.Equal("kept", Assert.Single(reopened.Annotations(1)).Contents);
    }

    [Fact]
    public void EditsALineOfText()
    {
        // The fonts folder sits beside the test binaries. An empty library would leave EditText no
        // font to set the new text in.
        var fonts = FontLibrary.FromFolder(Path.Combine(AppContext.BaseDirectory, "fonts"));
        Assert.False(fonts.IsEmpty);
        using var document = new PdfDocument(TwoPages());
        TextBlock block = Assert.Single(document.TextBlocks(0));
        Assert.Equal("Hello ObreVia world", block.Text);
        // A null Problem marks the block as editable.
        Assert.Null(block.Problem);

        // EditText returns new bytes in result.Data. The test reads those bytes rather than this
        // instance.
        TextEditResult result = document.EditText(block, "Hello edited world", fonts);
        using var edited = new PdfDocument(result.Data);
        string text = edited.PageText(0);
        Assert.Contains("Hello edited world", text);
        Assert.DoesNotContain("ObreVia", text);
        Assert.Equal("Second page", edited.PageText(1).Trim());
    }

    /// <summary>
    /// Ignores every form callback, so form filling runs without a window to redraw or open links.
    /// </summary>
    private sealed class Quiet : IFormFillDelegate
    {
        public void FormNeedsDisplay(int page, PdfRect rect) { }
        public void FormDidChange() { }
        public void FormWantsCursor(int kind) { }
        public void FormWantsToOpen(Uri url) { }
        public void FormWantsToShowPage(int index) { }
        public void FormWantsNamedAction(string name) { }
    }

    [Fact]
    public void FillsAFormField()
    {
        // The form holds one text field, object 4, which is also page 3's only widget. Its rect
        // runs from 100 to 300 and from 300 to 330, and the field draws with the Helvetica that
        // /DR names Helv.
        byte[] form = Handmade("",
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 400] /Annots [4 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [100 300 300 330] /F 4 /P 3 0 R /DA (/Helv 12 Tf 0 g) >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        byte[] filled;
        using (var document = new PdfDocument(form))
        {
            // Form stays null until StartForms is called. The press and release at (150, 315) fall
            // inside the widget and focus it, so Insert types into it.
            document.StartForms(new Quiet());
            FormFill fill = document.Form!;
            Assert.NotNull(fill.FieldType(0, new PdfPoint(150, 315)));
            fill.MouseDown(0, new PdfPoint(150, 315), 0, 1);
            fill.MouseUp(0, new PdfPoint(150, 315), 0);
            fill.Insert("Ada", 0);
            filled = document.Data();
        }
        using var reopened = new PdfDocument(filled);
        // The reopened document needs its own StartForms before Fields can read back the stored
        // value.
        reopened.StartForms(new Quiet());
        FormFieldInfo field = Assert.Single(reopened.Form!.Fields(0));
        Assert.Equal(("name", "Ada"), (field.Name, field.Value));
    }
}
