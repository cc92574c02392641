using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Home;
using Xunit;

namespace ObreVia.Tests.Recognition;

/// <summary>Recognize text on a scanned page, through the editor and the `tesseract` program (.ci/run installs it).</summary>
public sealed class RecognitionTests
{
    // Settings files go to a folder of their own, not the user's (Preferences.Shared is read at the trial's first start, PreferencesTests.StartTheTrial).
    static RecognitionTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("obrevia-recognition-config-").FullName);

    [Fact]
    public async Task WordsOfAScanAreWrittenWhereTheyStandAndFound()
    {
        // The sample's scanned page: a JPEG of serif text, the first line's top 72 points below the
        // page's top, starting 64 points from its left.
        var size = new PdfSize(612, 792);
        var scan = SampleDocument.ScannedPage(size, [("Quarterly invoice from Lausanne", 20, false), ("Total amount due: 4,250 francs", 14, false)]);
        var document = new PdfDocument();
        document.InsertImagePage(0, scan.PageSize, scan.Jpeg, scan.Pixels);
        using var editor = new DocumentEditor(document);
        Assert.True(editor.IsScan);

        // Cancelled before its first page, it adds nothing.
        editor.RecognizeText();
        editor.CancelRecognition();
        await editor.RecognitionFinished;
        Assert.Null(editor.Recognition);
        Assert.False(editor.Pdf.HasText(0));

        var before = editor.Pdf.Render(0, new PdfRect(0, 0, 612, 792), 0.5)!.Data;
        editor.RecognizeText();
        Assert.NotNull(editor.Recognition);
        await editor.RecognitionFinished.WaitAsync(TimeSpan.FromMinutes(2));
        Assert.Null(editor.Recognition);
        Assert.False(editor.IsScan);

        var found = Assert.Single(editor.Pdf.Search("Lausanne", 0));
        var rects = editor.Pdf.TextRects(0, found);
        var word = rects.Aggregate((a, b) => a.Union(b));
        var first = editor.Pdf.TextRects(0, Assert.Single(editor.Pdf.Search("Quarterly", 0))).Aggregate((a, b) => a.Union(b));
        Assert.InRange(first.MinX, 58, 70);
        Assert.InRange(first.MaxY, 792 - 72 - 8, 792 - 72 + 4);
        Assert.InRange(word.MaxY, first.MaxY - 4, first.MaxY + 4);   // on the same line
        Assert.InRange(word.MinX, first.MaxX + 20, 400);
        Assert.Contains("4,250", editor.Pdf.PageText(0));

        // The text is invisible: the page looks as it did.
        Assert.Equal(before, editor.Pdf.Render(0, new PdfRect(0, 0, 612, 792), 0.5)!.Data);
    }
}
