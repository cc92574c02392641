using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Tests.Document;
using ObreVia.Viewer;
using Xunit;

namespace ObreVia.Tests.Viewer;

/// <summary>The reading surface's own rules — fitting the zoom, mapping points to pages, scrolling to pages — on a canvas shown headless.</summary>
public sealed class PagesCanvasTests
{
    private static Task Run(Action test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(PagesCanvasTests).Assembly).Dispatch(test, CancellationToken.None);

    /// <summary>Shows a canvas over the pages in a window of the given size, laid out.</summary>
    private static (PagesCanvas Canvas, Window Window) Show(DocumentEditor editor, OpenZoom zoom, double width, double height)
    {
        var canvas = new PagesCanvas(editor, new PageRenderer(), zoom);
        var window = new Window { Width = width, Height = height, Content = canvas };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (canvas, window);
    }

    private static DocumentEditor Open(params string[] pages)
    {
        byte[] data = DocumentEditorTests.Pages(pages);
        return new DocumentEditor(new PdfDocument(data), data);
    }

    [Fact]
    public Task FittingZoomsFillTheViewAndKeepFittingWhenItResizes() => Run(() =>
    {
        var (canvas, window) = Show(Open("Only page"), OpenZoom.FitPage, 900, 500);

        // A letter page and its margins are taller than the view is wide, so the height bounds it.
        Assert.Equal(canvas.ViewportHeight, canvas.ExtentHeight, 3);
        Assert.True(canvas.ExtentWidth < canvas.ViewportWidth);

        canvas.FitWidth();
        Assert.Equal(canvas.ViewportWidth, canvas.ExtentWidth, 3);
        double zoom = canvas.Zoom;

        window.Width = 600;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(canvas.ViewportWidth, canvas.ExtentWidth, 3);
        Assert.True(canvas.Zoom < zoom);

        canvas.ActualSize();
        window.Width = 900;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, canvas.Zoom);
        window.Close();
    });

    [Fact]
    public Task DraggingAcrossTextOnATurnedPageSelectsIt() => Run(() =>
    {
        var editor = Open("Page A", "Page B");
        editor.Rotate([1], 1);
        var (canvas, window) = Show(editor, OpenZoom.FitWidth, 800, 600);
        canvas.ShowPage(1);
        Dispatcher.UIThread.RunJobs();

        // Where the page's text is drawn, found from PDF space to the view...
        editor.SelectAllText(1);
        Rect text = canvas.SelectionViewRect()!.Value;
        editor.TextSelection = null;

        // ...and a drag along it (down the view, the page being turned a quarter), mapped back
        // from the view to PDF space, selects that text.
        Assert.True(text.Height > text.Width);
        Assert.True(canvas.PointerDown(new Point(text.Center.X, text.Top + 1), 1));
        canvas.PointerMove(new Point(text.Center.X, text.Bottom - 1));
        canvas.PointerUp(new Point(text.Center.X, text.Bottom - 1));
        Assert.Equal(1, editor.TextSelection?.Page);
        Assert.Equal("Page B", editor.SelectedText);
        window.Close();
    });

    [Fact]
    public Task ShowingAPageBringsItToTheTopAndTheViewStaysOnItsPage() => Run(() =>
    {
        var editor = Open("1", "2", "3", "4");
        var (canvas, window) = Show(editor, OpenZoom.FitWidth, 800, 600);

        editor.ShowPage(2);
        Assert.Equal(2, editor.CurrentPage);
        double third = canvas.VerticalOffset;
        Assert.True(third > 0);

        editor.ShowPage(0);
        Assert.Equal(0, canvas.VerticalOffset);
        Assert.Equal(0, editor.CurrentPage);

        // A page turned above keeps the view on the page it was on, where it was on it.
        editor.Rotate([0], 1);
        Assert.Equal(0, canvas.VerticalOffset);
        editor.ShowPage(2);
        double shown = canvas.VerticalOffset;
        editor.Rotate([1], 1);
        Assert.Equal(2, editor.CurrentPage);
        double kept = canvas.VerticalOffset;
        editor.ShowPage(2);
        Assert.NotEqual(shown, canvas.VerticalOffset);
        Assert.Equal(canvas.VerticalOffset, kept, 3);

        // Past the end the offset stops at the last screenful, and the last page is current.
        canvas.SetVerticalOffset(1e9);
        Assert.Equal(canvas.ExtentHeight - canvas.ViewportHeight, canvas.VerticalOffset, 3);
        Assert.Equal(3, editor.CurrentPage);
        window.Close();
    });
}
