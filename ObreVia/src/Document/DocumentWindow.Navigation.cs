using System.ComponentModel;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using ObreVia.Create;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Home;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Viewer;

namespace ObreVia.Document;

/// <summary>
/// The reading experience — zoom, search, the sidebar, and pages, files,
/// drops and saving.
/// </summary>
public partial class DocumentWindow
{
    /// <summary>
    /// The zoom field lists the two fit entries first, so a step sits at its index plus 2. For
    /// example, 1.25 is entry 5.
    /// </summary>
    private static readonly double[] ZoomSteps = { 0.50, 0.75, 1.00, 1.25, 1.50, 2.00, 3.00, 4.00 };

    private bool _closeWithoutAsking;
    /// <summary>
    /// Set while code changes the selection, so the change is not taken as a user's choice of zoom.
    /// </summary>
    private bool _updatingZoomBox;
    private Avalonia.Threading.DispatcherTimer? _searchDelay;

    private void SetUpZoomBox()
    {
        // Fit width and fit page first, then the fixed steps.
        ZoomBox.Items.Add(Strings.Zoom_FitWidth);
        ZoomBox.Items.Add(Strings.Zoom_FitPage);
        foreach (double factor in ZoomSteps)
            ZoomBox.Items.Add(Percent(factor));
        ZoomBox.SelectionChanged += (_, _) =>
        {
            if (_updatingZoomBox || ZoomBox.SelectedIndex < 0) return;
            switch (ZoomBox.SelectedIndex)
            {
                case 0: _canvas.FitWidth(); break;
                case 1: _canvas.FitPage(); break;
                // Index minus the two fit entries. For example, entry 4 is ZoomSteps[2], 100%.
                default: _canvas.SetZoomFactor(ZoomSteps[ZoomBox.SelectedIndex - 2]); break;
            }
            _canvas.Focus();   // or the keyboard was left in the percentage list
        };
        ZoomBox.PlaceholderText = Percent(1.0);
        UpdateZoomBox();
    }

    /// <summary>The factor as a percentage.</summary>
    private static string Percent(double factor) =>
        (factor * 100).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%";

    private void UpdateZoomBox()
    {
        // Clearing the selection raises SelectionChanged; the guard keeps that from zooming.
        _updatingZoomBox = true;
        ZoomBox.SelectedIndex = -1;   // the current zoom shows as the placeholder
        ZoomBox.PlaceholderText = Percent(_canvas.Zoom);
        _updatingZoomBox = false;
    }

    // --— Search

    private void FocusSearch()
    {
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    /// <summary>Search as you type, after a short pause, not only once Enter has been pressed.</summary>
    private void SearchTextChanged()
    {
        if (_searchDelay is null)
        {
            // Created on first use and reused for every keystroke after that.
            _searchDelay = new Avalonia.Threading.DispatcherTimer(Avalonia.Threading.DispatcherPriority.Input)
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            // Stops itself, so each pause runs one search, not one per interval.
            _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); RunSearch(); };
        }
        // Restarting on every keystroke means one search after the typing stops. Letters typed 100
        // ms apart search once, 250 ms after the last.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void RunSearch()
    {
        _searchDelay?.Stop();
        string text = SearchBox.Text ?? "";
        // An unchanged query does nothing, so a late tick or Enter does not rerun the search. An
        // empty field clears it.
        if (text == Editor.Search.Query) return;
        if (text.Length == 0) { Editor.Search.Clear(); return; }
        Editor.Search.Run(text, Preferences.Shared.MatchCase);
    }

    private void SearchBoxKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // The first matching case wins, so a query still waiting for its pause runs before
            // Enter or Shift+Enter can step.
            case Key.Enter when (SearchBox.Text ?? "") != Editor.Search.Query:
                // Typed faster than the pause — Enter runs it now rather than stepping one result later.
                RunSearch();
                e.Handled = true;
                break;
            case Key.Enter when e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                Editor.Search.Previous();
                e.Handled = true;
                break;
            case Key.Enter:
                Editor.Search.Next();
                e.Handled = true;
                break;
            case Key.Escape:
                SearchBox.Text = "";   // the search is over, its highlights with it
                Editor.Search.Clear();
                _canvas.Focus();
                e.Handled = true;
                break;
        }
    }

    /// <summary>The count lives inside the field, so the typed text gets the space rather than sliding under it.</summary>
    private void UpdateSearch()
    {
        SearchSummary.Text = Editor.Search.Summary ?? "";
        // The field reserves room for the count, sized to what the counter actually is.
        SearchSummary.Measure(Avalonia.Size.Infinity);
        // The right padding is 8 with no count, or the count's width plus 16. A count 40 wide
        // gives 56.
        SearchBox.Padding = new Avalonia.Thickness(
            30, 6, SearchSummary.Text?.Length == 0 ? 8 : SearchSummary.DesiredSize.Width + 16, 6);
        bool any = Editor.Search.Hits.Count > 0;
        SearchPrevious.IsEnabled = any;
        SearchNext.IsEnabled = any;
    }

    private void MatchCaseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Preferences.Shared.MatchCase = MatchCase.IsChecked == true;
        // Reruns the current query with the new setting. With no query there is nothing to redo.
        if (Editor.Search.Query.Length > 0)
            Editor.Search.Run(Editor.Search.Query, Preferences.Shared.MatchCase);
    }

    // --— The sidebar

    private void ApplySidebar()
    {
        bool shown = SidebarToggle.IsChecked == true;
        Sidebar.IsVisible = shown;
        Splitter.IsVisible = shown;
        // Zero width when hidden, so the page takes the space. When shown, the width from
        // preferences comes back.
        MainGrid.ColumnDefinitions[0].Width = shown
            ? new Avalonia.Controls.GridLength(Preferences.Shared.SidebarWidth) : new Avalonia.Controls.GridLength(0);
        SidebarItem.IsChecked = shown;
    }

    private void SidebarToggleClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Preferences.Shared.ShowSidebar = SidebarToggle.IsChecked == true;
        ApplySidebar();
    }

    private void SidebarItemClicked()
    {
        // Flips the toggle and then runs the click handler, because setting IsChecked in code
        // raises no Click.
        SidebarToggle.IsChecked = !(SidebarToggle.IsChecked == true);
        SidebarToggleClicked(null, new Avalonia.Interactivity.RoutedEventArgs());
    }

    /// <summary>
    /// Another file's pages, chosen in a dialogue, from the Pages commands.
    /// </summary>
    /// <param name="index">Where it goes: between pages at <c>index - 1</c> and <c>index</c>.</param>
    private void InsertFromFile(int index)
    {
        var files = DocumentOpener.AskForFiles(this, Strings.Dialog_InsertTitle, true, true);
        if (files is not null)
            InsertFiles(files, index);
    }

    /// <summary>
    /// PDFs and pictures, in the order they are given; other files are skipped.
    /// </summary>
    private void InsertFiles(string[] files, int index)
    {
        // Only when Ready. A locked or loading document takes no pages.
        if (Editor.State != DocumentEditor.EditorState.Ready) return;
        // Files that are neither PDF nor picture are dropped silently. The callback asks for the
        // password of an encrypted PDF.
        Editor.InsertFiles(
            [.. files.Where(file => ImportSource.IsPdf(file) || ImagePage.IsImage(file))],
            index,
            (name, wrong) => PasswordDialog.Ask(this, name, wrong));
    }

    /// <summary>
    /// A new window holding those pages, named after the document and the page range.
    /// </summary>
    private void ExtractPages(int[] pages)
    {
        var extracted = Editor.Extract(pages);
        if (extracted is null) return;
        // The names use 1-based page numbers, with pages[0] and pages[^1] as the ends of the
        // range. Pages 2–4 in 0-based terms are named 3 to 5.
        string name = pages.Length == 1
            ? string.Format(Strings.Name_ExtractedPage, Path.GetFileNameWithoutExtension(DisplayName), pages[0] + 1)
            : string.Format(Strings.Name_ExtractedPages, Path.GetFileNameWithoutExtension(DisplayName), pages[0] + 1, pages[^1] + 1);
        DocumentOpener.OpenNew(extracted, name, true);
    }

    private void WindowDrop(object? sender, Avalonia.Input.DragEventArgs e)
    {
        // A drop some part of the window has already handled, or one with no files, is left alone.
        if (e.Handled || (e.DataTransfer.TryGetFiles() is not { Length: > 0 } items)) return;

        // Only items with a local path can be opened; others are skipped, and if none remain the
        // drop is not claimed.
        var files = items.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray();
        if (files.Length == 0) return;
        e.Handled = true;

        // Not synchronously — the drop has to finish before another window
        // can take over (and hide) this one or change its title.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => DocumentOpener.Open(files));
    }

    // --— Saving

    /// <summary>Saves the document where it is, or asks first when it has no place yet.</summary>
    public bool Save() => FilePath is null ? SaveAs() : WriteTo(FilePath);

    public bool SaveAs()
    {
        // The folder of the current file, or Documents for a file that does not exist yet.
        string folder = FilePath is not null
            ? Path.GetDirectoryName(FilePath) ?? "" : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string suggested = Path.GetFileNameWithoutExtension(DisplayName) + ".pdf";
        string? path = DocumentOpener.AskForSaveLocation(this, suggested, folder);
        if (path is null) return false;
        // Path, name, title and recent list change only once the write has succeeded. A failed
        // Save As leaves the window pointing at the old file.
        if (!WriteTo(path)) return false;
        FilePath = path;
        DisplayName = Path.GetFileName(path);
        UpdateTitle();
        UpdateState();
        RecentDocuments.Opened(FilePath, Editor);
        return true;
    }

    /// <summary>Writes the new file before replacing the old one, so a crash or a full disk leaves the original intact.</summary>
    private bool WriteTo(string path)
    {
        // The temporary file is in the target's own folder, so the final move stays within one
        // volume. The random part keeps two saves from sharing a name, e.g.
        // ".report.pdf.1a2b3c4d.tmp".
        string temp = Path.Combine(Path.GetDirectoryName(path) ?? ".",
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            byte[] data = Editor.FileData();
            File.WriteAllBytes(temp, data);
            // The new file would get default permissions; copying the old file's mode keeps it as
            // restrictive or open as before.
            if (File.Exists(path) && !OperatingSystem.IsWindows())
            {
                try
                {
                    File.SetUnixFileMode(temp, File.GetUnixFileMode(path));   // keep 600/755/… past the move
                }
                catch { /* not expressible in unix permissions (ACLs, special bits) — save anyway */ }
            }
            // The target is replaced only here, once the whole file has been written.
            File.Move(temp, path, overwrite: true);
            // Marked saved only once the file is in place.
            Editor.MarkSaved();
            return true;
        }
        catch (Exception ex)
        {
            // Best effort: a leftover temporary file must not hide the real error.
            try { File.Delete(temp); } catch { }
            MessageDialog.Show(this, string.Format(Strings.Error_CouldNotSave, Path.GetFileName(path)),
                ErrorText.Describe(ex), MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>Open the print dialog for the current document — for automation and tests.</summary>
    public void PrintForChecks() => Print();

    private void Print()
    {
        if (Editor.State != DocumentEditor.EditorState.Ready) return;
        PrintJob.Run(this, Editor, DisplayName);
    }

    public void CloseWithoutAsking()
    {
        _closeWithoutAsking = true;
        base.Close();
    }

    private void WindowClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        // Set by CloseWithoutAsking, which closes without the question.
        if (_closeWithoutAsking) return;
        Editor.CommitFormInput();   // whatever was open is unsaved work you'd be asked about
        if (!Editor.IsEdited) return;

        // Three outcomes: declining the save is not the same as cancelling the close.
        int answer = MessageDialog.Ask(this, string.Format(Strings.Close_SaveChanges, DisplayName), null,
            new[] { Strings.Close_Save, Strings.Close_DontSave, Strings.Common_Cancel }, 0, 2, MessageBoxImage.Question);
        // 0 is Save, 1 Don't Save, 2 Cancel. A save that fails or is dismissed also keeps the
        // window open, so the changes are not lost.
        if (answer == 2 || (answer == 0 && !Save()))
            e.Cancel = true;
    }
}
