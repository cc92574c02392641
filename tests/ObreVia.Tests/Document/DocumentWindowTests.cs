using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Pages;
using Xunit;

// Avalonia runs one application per process: every headless test shares this session
// (HeadlessUnitTestSession.GetOrStartForAssembly), with the app's own styles.
[assembly: AvaloniaTestApplication(typeof(ObreVia.App))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace ObreVia.Tests.Document;

/// <summary>The document window's own rules — the close prompt, saving in place, a dropped file — on windows shown headless.</summary>
public sealed class DocumentWindowTests : IDisposable
{
    // Preferences, recent files and caches go to folders of their own, not the user's.
    static DocumentWindowTests()
    {
        foreach (string name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME" })
            Environment.SetEnvironmentVariable(name, Directory.CreateTempSubdirectory("obrevia-window-").FullName);
    }

    private readonly string _folder = Directory.CreateTempSubdirectory("obrevia-window-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static Task Run(Action test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DocumentWindowTests).Assembly).Dispatch(test, CancellationToken.None);

    private string Write(string name, params string[] pages)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, DocumentEditorTests.Pages(pages));
        return path;
    }

    private static DocumentWindow Open(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        var window = new DocumentWindow(new DocumentEditor(new PdfDocument(data), data), path, Path.GetFileName(path));
        window.Show();
        return window;
    }

    /// <summary>Chooses button <paramref name="index"/> of the question the window is about to ask; the returned check says whether it was asked.</summary>
    internal static Func<bool> Answer(Window window, int index)
    {
        bool asked = false;
        Dispatcher.UIThread.Post(() =>
        {
            if (window.OwnedWindows.FirstOrDefault() is not { } dialog) return;
            asked = true;
            dialog.GetLogicalDescendants().OfType<Button>().ElementAt(index).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }, DispatcherPriority.Background);
        return () => asked;
    }

    [Fact]
    public Task ClosingWithEditsAsksAndSavingReplacesTheFileInPlace() => Run(() =>
    {
        string path = Write("doc.pdf", "Page A", "Page B");
        var privateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        File.SetUnixFileMode(path, privateMode);
        var window = Open(path);
        window.Editor.Delete([0]);

        var asked = Answer(window, 2); // Cancel
        window.Close();
        Assert.True(asked());
        Assert.True(window.IsVisible);

        asked = Answer(window, 0); // Save
        window.Close();
        Assert.True(asked());
        Assert.False(window.IsVisible);
        using var saved = new PdfDocument(File.ReadAllBytes(path));
        Assert.Equal("Page B", saved.PageText(0).Trim());
        Assert.Equal(1, saved.PageCount);
        // Written beside the file under another name, then moved over it with the old file's mode.
        Assert.Equal(privateMode, File.GetUnixFileMode(path));
        Assert.Equal([path], Directory.GetFiles(_folder));
    });

    [Fact]
    public Task TheSidebarShowsThePagesACommandPickedAndDeleteThereRemovesTheClickedPage() => Run(() =>
    {
        var window = Open(Write("pages.pdf", "Page A", "Page B", "Page C"));
        Dispatcher.UIThread.RunJobs();
        var sidebar = window.GetVisualDescendants().OfType<PageSidebar>().Single();

        window.Editor.InsertBlankPage(1);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal([1], sidebar.SelectedPages);

        // A click on a thumbnail gives the list the keyboard, and Delete removes that page.
        var item = sidebar.GetVisualDescendants().OfType<ListBoxItem>().ElementAt(2);
        var center = item.TranslatePoint(item.Bounds.Center - item.Bounds.Position, window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Equal(["Page A", "", "Page C"],
            Enumerable.Range(0, 3).Select(page => window.Editor.Pdf.PageText(page).Trim()));
        window.CloseWithoutAsking();
    });

    [Fact]
    public Task AFileDroppedOnTheWindowOpensInAWindowOfItsOwn() => Run(() =>
    {
        var window = Open(Write("first.pdf", "First"));
        string dropped = Write("dropped.pdf", "Dropped");
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(Modal.Wait(window.StorageProvider.TryGetFileFromPathAsync(new Uri(dropped)))));

        // Over the pages, as a file dragged from another app arrives.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            window.DragDrop(new Point(600, 400), step, data, DragDropEffects.Copy);
        Dispatcher.UIThread.RunJobs();

        var opened = Assert.Single(AppWindows.Documents, document => document.FilePath == dropped);
        Assert.NotSame(window, opened);
        opened.CloseWithoutAsking();
        window.CloseWithoutAsking();
    });
}
