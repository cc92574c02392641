using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Viewer;
using Xunit;

namespace ObreVia.Tests.Document;

/// <summary>The rules the document window's page, undo, save and search jobs rest on, through DocumentEditor.</summary>
public sealed class DocumentEditorTests
{
    // Settings files go to a folder of their own, not the user's (Preferences.Shared is read at the trial's first start, PreferencesTests.StartTheTrial).
    static DocumentEditorTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
        Directory.CreateTempSubdirectory("obrevia-document-config-").FullName);

    /// <summary>Pages reading "Page A", "Page B" …, 612×792 points each.</summary>
    internal static byte[] Pages(params string[] texts)
    {
        using var document = new PdfDocument();
        for (int i = 0; i < texts.Length; i++)
        {
            document.InsertBlankPage(i, new PdfSize(612, 792));
            document.Draw(i, [new PdfDocument.TextLine(texts[i], new PdfPoint(72, 700), 14)]);
        }
        return document.Data();
    }

    private static DocumentEditor Open(byte[] data) => new(new PdfDocument(data), data);

    private static string[] Texts(PdfDocument document) =>
        [.. Enumerable.Range(0, document.PageCount).Select(page => document.PageText(page).Trim())];

    [Fact]
    public void PageCommandsChangeThePagesAndUndoRedoStepThroughThem()
    {
        using var editor = Open(Pages("Page A", "Page B", "Page C"));
        var errors = new List<string>();
        editor.ErrorRaised += (message, _) => errors.Add(message);

        editor.Rotate([0], 1);
        Assert.Equal(new PdfSize(792, 612), editor.PageSizes[0]);
        editor.InsertBlankPage(1);
        Assert.Equal(["Page A", "", "Page B", "Page C"], Texts(editor.Pdf));
        editor.Duplicate([2]);
        Assert.Equal(["Page A", "", "Page B", "Page B", "Page C"], Texts(editor.Pdf));
        editor.Move([4], 0);
        Assert.Equal(["Page C", "Page A", "", "Page B", "Page B"], Texts(editor.Pdf));
        Assert.Equal([0], editor.SelectedPages);
        editor.Delete([1, 2]);
        Assert.Equal(["Page C", "Page B", "Page B"], Texts(editor.Pdf));

        // Never the last page: deleting them all is refused and says so.
        editor.Delete([0, 1, 2]);
        Assert.Equal(3, editor.PageCount);
        Assert.Single(errors);

        using (var extracted = editor.Extract([0, 2]))
            Assert.Equal(["Page C", "Page B"], Texts(extracted!));
        Assert.Equal(3, editor.PageCount); // extracting leaves the document as it was

        for (int i = 0; i < 5; i++) editor.Undo();
        Assert.Equal(["Page A", "Page B", "Page C"], Texts(editor.Pdf));
        Assert.Equal(new PdfSize(612, 792), editor.PageSizes[0]);
        Assert.False(editor.IsEdited);
        Assert.False(editor.CanUndo);

        editor.Redo();
        editor.Redo();
        Assert.Equal(["Page A", "", "Page B", "Page C"], Texts(editor.Pdf));
        Assert.True(editor.IsEdited);
        // A new change drops what was left to redo.
        editor.Rotate([0], -1);
        Assert.False(editor.CanRedo);
    }

    [Fact]
    public void SavedDataIsTheFileUntilChangedThenWhatReopens()
    {
        byte[] original = Pages("Page A", "Page B");
        using var editor = Open(original);
        Assert.Same(original, editor.FileData());

        editor.Delete([0]);
        editor.MarkSaved();
        Assert.False(editor.IsEdited);
        using var reopened = new PdfDocument(editor.FileData());
        Assert.Equal(["Page B"], Texts(reopened));
    }

    [Fact]
    public async Task SearchFindsHitsFromThePageOnViewAndStepsRoundBothWays()
    {
        using var editor = Open(Pages("alpha Beta", "beta", "gamma beta BETA"));
        editor.CurrentPage = 1;
        var search = editor.Search;

        await Run(search, "beta", matchCase: false);
        Assert.Equal([0, 1, 2, 2], search.Hits.Select(hit => hit.Page));
        Assert.Equal(1, search.Current); // the first hit on or after the page on view
        Assert.All(search.Hits, hit => Assert.NotEmpty(hit.Rects));

        search.Previous();
        search.Previous();
        Assert.Equal(3, search.Current); // wraps from the first hit to the last
        search.Next();
        Assert.Equal(0, search.Current); // and from the last to the first

        await Run(search, "BETA", matchCase: true);
        Assert.Equal([2], search.Hits.Select(hit => hit.Page));
        await Run(search, "delta", matchCase: false);
        Assert.Empty(search.Hits);
        Assert.Null(search.Current);
    }

    /// <summary>Runs a search and waits until every page has been read.</summary>
    private static async Task Run(SearchState search, string query, bool matchCase)
    {
        search.Run(query, matchCase);
        for (int i = 0; i < 500 && search.IsSearching; i++) await Task.Delay(10);
        Assert.False(search.IsSearching);
    }
}
