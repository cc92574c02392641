using ObreVia.Engine;
using ObreVia.Engine.Compare;
using ObreVia.Engine.Fonts;
using Xunit;

namespace ObreVia.Tests.Compare;

/// <summary>Comparing two PDFs and writing the report, through the engine as the compare window calls it.</summary>
public class ComparerTests
{
    private static readonly PdfSize Page = PdfSize.Letter;

    /// <summary>
    /// A text page, then a picture page. The revised copy has a word changed, a line removed, a line
    /// added and a line moved down, a text page inserted before the picture, and a white
    /// square put into the picture.
    /// </summary>
    private static (PdfDocument Original, PdfDocument Revised) Pair()
    {
        string[] original =
        [
            "The quick brown fox jumps over the lazy dog.",
            "Alpha beta gamma delta epsilon.",
            "Contract terms apply from the first of May.",
            "This sentence will be removed entirely from here.",
            "Payment is due within thirty days of invoice.",
            "Signed by both parties in good faith today.",
            "Witnessed and stamped by the notary public.",
        ];
        string[] revised =
        [
            "The quick red fox jumps over the lazy dog.",
            "Contract terms apply from the first of May.",
            "Payment is due within thirty days of invoice.",
            "Alpha beta gamma delta epsilon.",
            "Signed by both parties in good faith today.",
            "A new line was added right here for testing.",
            "Witnessed and stamped by the notary public.",
        ];
        return (Make([original], Picture(false)), Make([revised, ["An inserted page with several words of its own."]], Picture(true)));
    }

    private static PdfDocument Make(string[][] pages, PixelBuffer picture)
    {
        using var document = new PdfDocument();
        for (var page = 0; page < pages.Length; page++)
        {
            document.InsertBlankPage(page, Page);
            document.Draw(page, pages[page].Select((line, n) => new PdfDocument.TextLine(line, new PdfPoint(72, 700 - 24 * n), 12)));
        }
        document.InsertImagePage(pages.Length, Page, null, picture);
        return new PdfDocument(document.Data());
    }

    /// <summary>A dark block on white, 200×260 pixels over the whole page; <paramref name="marked"/> puts a white square in it.</summary>
    private static PixelBuffer Picture(bool marked)
    {
        var pixels = new PixelBuffer(200, 260);
        for (var y = 0; y < 260; y++)
            for (var x = 0; x < 200; x++)
            {
                var dark = x is >= 30 and < 170 && y is >= 40 and < 220 && !(marked && x is >= 100 and < 130 && y is >= 100 and < 130);
                // Blue, green and red alike, alpha opaque.
                pixels.Data.AsSpan((y * 200 + x) * 4, 3).Fill(dark ? (byte)60 : (byte)255);
                pixels.Data[(y * 200 + x) * 4 + 3] = 255;
            }
        return pixels;
    }

    [Fact]
    public void FindsEachKindOfChangeAndPairsPagesAroundAnInsertedOne()
    {
        var (original, revised) = Pair();
        using (original)
        using (revised)
        {
            var comparison = Comparer.Compare(original, revised);

            Assert.Equal([new PageRow(0, 0), new PageRow(null, 1), new PageRow(1, 2)], comparison.Rows);
            // Scrolling the inserted page takes the original to the end of the page before it.
            Assert.Equal((0, 1.0), comparison.Follow(false, 1, 0.3));
            Assert.Equal((2, 0.3), comparison.Follow(true, 1, 0.3));

            var text = comparison.Changes.Where(change => !change.IsVisual).ToList();
            Assert.Contains(text, change => change is { Kind: ChangeKind.Changed, Left.Text: "brown", Right.Text: "red" });
            Assert.Contains(text, change => change.Kind == ChangeKind.Removed && change.Left.Text == "This sentence will be removed entirely from here.");
            Assert.Contains(text, change => change.Kind == ChangeKind.Added && change.Right.Text == "A new line was added right here for testing.");
            Assert.Contains(text, change => change.Kind == ChangeKind.Added && change.Right is { Page: 1, Text: "An inserted page with several words of its own." });
            var moved = Assert.Single(text, change => change.Kind == ChangeKind.Moved);
            Assert.Equal("Alpha beta gamma delta epsilon.", moved.Right.Text);
            // Shown where it came from and where it went: the second line, then the fourth.
            Assert.True(moved.Left.First!.Value.Rect.MinY > moved.Right.First!.Value.Rect.MinY);

            // The picture pair gives one changed area around the white square (page space, y up).
            var visual = Assert.Single(comparison.Changes, change => change.IsVisual);
            Assert.Equal(ChangeKind.Changed, visual.Kind);
            Assert.Equal(1, visual.Left.Page);
            Assert.Equal(2, visual.Right.Page);
            var square = new PdfPoint(115 * Page.Width / 200, Page.Height - 115 * Page.Height / 260);
            Assert.True(visual.Right.First!.Value.Rect.Contains(square));
            Assert.True(visual.Right.First!.Value.Rect.Width < Page.Width / 2);
        }
    }

    [Fact]
    public void ReportListsTheChangesWithTheirPageNumbersAndShowsEachPagePair()
    {
        var (original, revised) = Pair();
        using (original)
        using (revised)
        {
            var comparison = Comparer.Compare(original, revised);
            var texts = new ReportTexts
            {
                Title = "Comparing old and new", LeftName = "old.pdf", RightName = "new.pdf", Changes = "Kind",
                Summary = $"{comparison.Changes.Count} differences", Added = "Added", Removed = "Removed",
                Changed = "Changed", Moved = "Moved", ChangedArea = "Changed area", ScannedPage = "Compared as a picture",
                Page = page => $"Page {page}",
            };
            var fonts = FontLibrary.FromFolder(Path.Combine(AppContext.BaseDirectory, "fonts"));
            Assert.False(fonts.IsEmpty);

            using var report = new PdfDocument(ComparisonReport.Write(comparison, original, revised, texts, fonts, PdfSize.A4));

            // The list, then one page per row with marks: the text pages, the inserted page, the pictures.
            Assert.Equal(4, report.PageCount);
            Assert.True(report.DisplaySize(0).Width > report.DisplaySize(0).Height);
            var list = report.PageText(0);
            foreach (var expected in new[] { "Comparing old and new", "old.pdf", "new.pdf", "brown", "red", "Moved", "Changed area",
                         "This sentence will be removed entirely from here.", "An inserted page with several words of its own." })
                Assert.Contains(expected, list);
            // Pages count from 1 and the revised copy has three.
            Assert.Contains("Page 3", list);
            Assert.DoesNotContain("Page 4", list);
            Assert.DoesNotContain("Page 0", list);

            var inserted = report.PageText(2);
            Assert.Contains("new.pdf", inserted);
            Assert.Contains("Page 2", inserted);
            Assert.Contains("An inserted page", inserted);
            var pictures = report.PageText(3);
            Assert.Contains("Page 2", pictures);
            Assert.Contains("Page 3", pictures);
        }
    }
}
