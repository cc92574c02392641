using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using ObreVia.Compare;
using ObreVia.Engine;
using ObreVia.Engine.Compare;
using ObreVia.Foundation;
using ObreVia.Tests.Document;
using Xunit;

namespace ObreVia.Tests.Compare;

/// <summary>The compare window's own rules — where a side scrolls to, what a drop fills, what selecting a change shows — shown headless.</summary>
public sealed class CompareWindowTests
{
    private static Task Run(Action test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(CompareWindowTests).Assembly).Dispatch(test, CancellationToken.None);

    /// <summary>Where a page-space rectangle lands in a view, in view pixels (the pages are upright letter pages).</summary>
    private static (double Top, double Bottom) InView(ComparePagesView view, PageMark mark)
    {
        double scale = view.Zoom * 96 / 72, top = view.Frames[mark.Page].Y + 792 - mark.Rect.MaxY;
        return (top * scale - view.VerticalOffset, (top + mark.Rect.Height) * scale - view.VerticalOffset);
    }

    [Fact]
    public Task APositionShownReadsBackAcrossZoomsAndARevealedMarkIsInView() => Run(() =>
    {
        using var document = new PdfDocument(DocumentEditorTests.Pages("One", "Two", "Three"));
        var view = new ComparePagesView();
        var window = new Window { Width = 500, Height = 400, Content = view };
        window.Show();
        view.SetDocument(document);
        Dispatcher.UIThread.RunJobs();

        // The top of the column is page 0 at 0, so a side following another's top starts at its top.
        Assert.Equal((0, 0.0), view.Position);
        view.ShowPosition(1, 0.4);
        Assert.Equal(1, view.Position!.Value.Page);
        Assert.Equal(0.4, view.Position!.Value.Fraction, 6);
        view.SetZoom(view.Zoom * 2);
        Assert.Equal(0.4, view.Position!.Value.Fraction, 6);

        var mark = new PageMark(2, new PdfRect(72, 100, 200, 14));
        view.Reveal(mark);
        var (top, bottom) = InView(view, mark);
        Assert.True(top >= 0 && bottom <= view.ViewportHeight, $"{top}..{bottom} of {view.ViewportHeight}");
        window.Close();
    });

    [Fact]
    public Task TwoFilesDroppedOnTheRevisedSideFillBothAndTheFirstChangeIsShownOnBoth() => Run(() =>
    {
        string folder = Directory.CreateTempSubdirectory("obrevia-compare-").FullName;
        string original = Path.Combine(folder, "a.pdf"), revised = Path.Combine(folder, "b.pdf");
        File.WriteAllBytes(original, DocumentEditorTests.Pages("Same", "Same", "Old words"));
        File.WriteAllBytes(revised, DocumentEditorTests.Pages("Same", "Same", "New words"));
        var window = new CompareWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var data = new DataTransfer();
        foreach (string path in new[] { revised, original })
            data.Add(DataTransferItem.CreateFile(Modal.Wait(window.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))));
        // Over the right half, below the side's header.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(new Point(1000, 500), step, data, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();
        while (!window.Comparing.IsCompleted) { Thread.Sleep(10); Dispatcher.UIThread.RunJobs(); }
        Dispatcher.UIThread.RunJobs();

        // The first dropped file goes where it was dropped, the second to the other side.
        Assert.Equal(revised, window.Revised.Path);
        Assert.Equal(original, window.Original.Path);
        var change = Assert.Single(window.Comparison!.Changes);
        Assert.Equal(ChangeKind.Changed, change.Kind);
        // Comparing selects the first change, and both sides are taken to it on the last page.
        Assert.Equal(0, window.SelectedChange);
        foreach (var (view, mark) in new[] { (window.Original.View, change.Left.First!.Value), (window.Revised.View, change.Right.First!.Value) })
        {
            Assert.Equal(2, mark.Page);
            var (top, bottom) = InView(view, mark);
            Assert.True(top >= 0 && bottom <= view.ViewportHeight, $"{top}..{bottom} of {view.ViewportHeight}");
        }
        window.Close();
        Directory.Delete(folder, recursive: true);
    });
}
