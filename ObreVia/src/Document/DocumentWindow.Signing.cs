/*
 * Runs the scan bar for text recognition, the redaction tool's strip and panel, writing redacted
 * copies, the notice bar and the signature bar. The scan and signature bars are redrawn from
 * DocumentEditor PropertyChanged events. The notice bar is shared: ShowNotice shows one message at
 * a time, either kept while a state lasts or hidden by an 8-second timer. Applying redactions asks
 * for options and a path, runs Editor.RedactedCopy asynchronously with a cancellation source held
 * in _applying, writes the bytes with WriteCopy and opens the result in its own window.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using ObreVia.Create;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Pages;
using ObreVia.Resources;
using ObreVia.Sign;
using ObreVia.Viewer;

namespace ObreVia.Document;

public partial class DocumentWindow
{
    /// <summary>
    /// Non-null only while a redaction is running. It blocks a second start, and it is what
    /// CancelRedaction cancels.
    /// </summary>
    private CancellationTokenSource? _applying;
    private SearchAndRedactPanel? _redactPanel;
    /// <summary>
    /// When set, its result replaces the save dialog in ApplyRedactionsAsync. It receives the
    /// suggested file name.
    /// </summary>
    internal static Func<string, string?>? SaveLocationForTests;
    private Avalonia.Threading.DispatcherTimer? _noticeTimer;
    /// <summary>
    /// True while the shown notice is a state notice (stays: true). The timer tick and
    /// UpdateStateNotice read it to decide whether to hide the notice.
    /// </summary>
    private bool _stateNotice;

    /// <summary>Recognizes the text of scanned pages; the scan bar offers it and shows the progress.</summary>
    private void SetUpRecognition()
    {
        ScanBarButton.Click += (_, _) =>
        {
            // One button does two jobs: it starts recognition when none is running and cancels the
            // one that is.
            if (Editor.Recognition is null) Editor.RecognizeText();
            else Editor.CancelRecognition();
        };
        Editor.PropertyChanged += RecognitionChanged;
        UpdateScanBar();
    }

    private void RecognitionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the properties the scan bar reads cause a redraw.
        if (e.PropertyName is nameof(DocumentEditor.Recognition) or nameof(DocumentEditor.IsScan) or nameof(DocumentEditor.State))
            UpdateScanBar();
    }

    private void UpdateScanBar()
    {
        var progress = Editor.Recognition;
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        // Shown only when the document is Ready and either recognition is running or the document
        // is marked as a scan.
        ScanBar.IsVisible = ready && (progress is not null || Editor.IsScan);
        if (progress is null)
        {
            ScanBarProgress.IsVisible = false;
            ScanBarGlyph.IsVisible = true;
            ScanBarText.Text = Strings.Recognize_ScanHint;
            ScanBarButton.Content = Strings.Tools_RecognizeText;
            ScanBarButton.IsEnabled = Editor.CanRecognizeText;
        }
        else
        {
            ScanBarGlyph.IsVisible = false;
            ScanBarProgress.IsVisible = true;
            // A Total of 0 means the pages are not counted yet, so the bar is indeterminate, and
            // Maximum stays at least 1.
            ScanBarProgress.IsIndeterminate = progress.Total == 0;
            ScanBarProgress.Maximum = Math.Max(progress.Total, 1);
            ScanBarProgress.Value = progress.Done;
            // The text names the page being worked on, capped at Total. Done 3 of 10 reads "4 of
            // 10", and Done 10 of 10 reads "10 of 10".
            ScanBarText.Text = progress.Total == 0
                ? Strings.Recognize_Looking
                : string.Format(Strings.Recognize_Progress, Math.Min(progress.Done + 1, progress.Total), progress.Total);
            ScanBarButton.Content = Strings.Common_Cancel;
            // Once cancellation is requested, the Cancel button is disabled until Recognition
            // clears.
            ScanBarButton.IsEnabled = !progress.IsCancelled;
        }
    }

    /// <summary>The open search-and-redact panel, or <c>null</c> while it is closed.</summary>
    internal SearchAndRedactPanel? RedactPanel => _redactPopup.IsOpen ? _redactPanel : null;

    internal Button RedactSearchAnchor => RedactSearchButton;
    internal Button RedactApplyAnchor => RedactApplyButton;
    /// <summary>
    /// Gives the notice text only while the bar is visible, null otherwise.
    /// </summary>
    internal string? NoticeShown => NoticeBar.IsVisible ? NoticeText.Text : null;

    private IEnumerable<Button> RedactionStripButtons()
    {
        RedactSearchButton.Content = Strings.Redact_SearchAndRedact;
        RedactSearchButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        RedactApplyButton.Content = Strings.Redact_Apply;
        RedactApplyButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        RedactApplyButton.Classes.Add("accent");
        // Both buttons start hidden; UpdateRedactionStrip shows them when the redact tool is
        // chosen.
        RedactSearchButton.IsVisible = RedactApplyButton.IsVisible = false;
        yield return RedactApplyButton;   // right-most, then Search left of it
        yield return RedactSearchButton;
    }

    private void SetUpRedaction()
    {
        Wire(RedactTool, () => Tool.Redact);
        ToolTip.SetTip(RedactTool, Tools.Title(Tool.Redact));
        Avalonia.Automation.AutomationProperties.SetName(RedactTool, Tools.Title(Tool.Redact));

        RedactSearchButton.Click += (_, _) => ToggleSearchAndRedact();
        // Apply is posted, so the click finishes before the dialogs open.
        RedactApplyButton.Click += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(ApplyRedactions);
        _redactPopup.Closed += (_, _) =>
        {
            // Closing the popup, including by a click outside it, cancels the panel and returns
            // focus to the page.
            _redactPanel?.Cancel();
            _canvas.Focus();
        };
        MainGrid.Children.Add(_redactPopup);
        // Marks can appear or disappear with any edit, so each change of the edited state
        // re-checks whether Apply is enabled.
        Editor.EditedChanged += () => UpdateRedactionStrip(Editor.Tool);
        // The notice's close button also stops a running redaction. SetUpSigning adds a second
        // handler to the same button, and both run.
        NoticeClose.Click += (_, _) => CancelRedaction();
        Closed += (_, _) => CancelRedaction();
        UpdateRedactionStrip(Editor.Tool);
    }

    private void UpdateRedactionStrip(Tool tool)
    {
        bool open = tool == Tool.Redact;
        RedactSearchButton.IsVisible = RedactApplyButton.IsVisible = open;
        // Apply is enabled only while redaction marks exist. It is checked only while the strip is
        // showing.
        if (open)
            RedactApplyButton.IsEnabled = Editor.HasRedactionMarks;
        // Leaving the redact tool also closes the search panel.
        if (!open && _redactPopup.IsOpen)
            _redactPopup.IsOpen = false;
    }

    private void AddRedactionItems(ItemCollection items)
    {
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        // Apply and Remove all need both a Ready document and at least one mark. Search needs only
        // Ready.
        bool marks = ready && Editor.HasRedactionMarks;
        var search = Item(Strings.Redact_SearchAndRedact, null, OpenSearchAndRedact);
        search.IsEnabled = ready;
        items.Add(search);
        var apply = Item(Strings.Redact_Apply, null, ApplyRedactions);
        apply.IsEnabled = marks;
        items.Add(apply);
        var remove = Item(Strings.Redact_RemoveAllMarks, null, Editor.RemoveAllRedactionMarks);
        remove.IsEnabled = marks;
        items.Add(remove);
    }

    /// <summary>Opens the panel, switching to the tool first — the same one the strip's button uses.</summary>
    internal void OpenSearchAndRedact()
    {
        if (Editor.State != DocumentEditor.EditorState.Ready) return;
        // Choosing the tool makes the strip's buttons visible. The toggle is posted at Loaded
        // priority, so it runs after that change has been laid out and the popup has a visible
        // anchor.
        if (Editor.Tool != Tool.Redact) ChooseTool(Tool.Redact);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_redactPopup.IsOpen) ToggleSearchAndRedact();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Opens or closes the panel; each time it opens, the panel is a new one.
    /// </summary>
    internal void ToggleSearchAndRedact()
    {
        if (!_redactPopup.IsOpen)
        {
            // A new panel is made for each opening, so no search text or results carry over.
            // Marking something closes the popup.
            _redactPanel = new SearchAndRedactPanel(Editor);
            _redactPanel.Marked += () => _redactPopup.IsOpen = false;
            _redactPopup.Child = _redactPanel;
        }
        MenuPlacement.Toggle(_redactPopup, RedactSearchButton);
        // IsOpen is read after the toggle to learn which way it went. Focus is moved into the
        // panel only when it opened.
        if (_redactPopup.IsOpen)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _redactPanel?.FocusWords(),
                Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Writes a copy with the marked areas removed and opens it; the original stays as it is.
    /// </summary>
    private void ApplyRedactions() => _ = ApplyRedactionsAsync();

    internal void CancelRedaction() => _applying?.Cancel();

    internal async Task ApplyRedactionsAsync()
    {
        // Returns at once when the editor is not Ready or when an apply is already running.
        if (Editor.State != DocumentEditor.EditorState.Ready || _applying is not null) return;
        // Any open text box is ended first, so its contents are in the document before marks are
        // checked and the copy is made.
        _canvas.EndTextBox(true);
        if (!Editor.HasRedactionMarks) return;
        var choice = RedactionDialog.Ask(this, Editor.Pdf.SignatureCount > 0);
        // The dialog is told whether the document has signatures. A null answer cancels; a bool
        // gives the removeHidden option.
        if (choice is not bool removeHidden) return;

        string folder = FilePath is not null
            ? Path.GetDirectoryName(FilePath) ?? "" : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string suggested = string.Format(Strings.Redact_FileName, Path.GetFileNameWithoutExtension(DisplayName)) + ".pdf";
        string? path = SaveLocationForTests is { } choose
            ? choose(suggested)
            : DocumentOpener.AskForSaveLocation(this, suggested, folder);
        if (path is null) return;
        // Both paths are made full before comparing, so a relative path to the open file is
        // recognised. The comparison is ordinal.
        path = Path.GetFullPath(path);
        if (FilePath is not null && string.Equals(Path.GetFullPath(FilePath), path, StringComparison.Ordinal))
        {
            // The redacted copy never replaces the original.
            MessageDialog.Show(this, Strings.Redact_ChooseAnotherName, Strings.Redact_OriginalStays, MessageBoxImage.Warning);
            return;
        }

        var cancel = new CancellationTokenSource();
        _applying = cancel;
        // The applying notice stays until the finally block removes it.
        ShowNotice(Strings.Redact_Applying, "\uE5F6", AppTheme.AccentBrush, stays: true);
        Engine.Redaction.RedactionResult result;
        try
        {
            result = await Editor.RedactedCopy(removeHidden, cancel.Token);
            // A cancel that arrives after the copy is made still stops before anything is written.
            if (cancel.IsCancellationRequested) return;
            // The copy is written through WriteCopy, never through WriteTo, so the editor is not
            // marked saved.
            WriteCopy(path, result.Data);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends quietly, with no message.
            return;
        }
        catch (Exception error) when (error is Engine.Redaction.RedactionNotSafeException or Engine.Redaction.RedactionException)
        {
            // Both redaction exception types get the same message and no technical detail.
            MessageDialog.Show(this, Strings.Redact_Unsafe, null, MessageBoxImage.Error);
            return;
        }
        catch (Exception ex)
        {
            MessageDialog.Show(this, Strings.Redact_SaveFailed, ErrorText.Describe(ex), MessageBoxImage.Error);
            return;
        }
        finally
        {
            // Runs on every exit path. It allows a new apply and hides the notice only if it is
            // still the applying one, so a notice that replaced it stays.
            _applying = null;
            cancel.Dispose();
            if (NoticeBar.IsVisible && NoticeText.Text == Strings.Redact_Applying)
                HideNotice();
        }

        // Singular or plural wording, chosen by the number of areas removed.
        string message = string.Format(result.Report.Areas == 1 ? Strings.Redact_DoneOne : Strings.Redact_DoneOther, result.Report.Areas);
        // The notice goes to the window showing the redacted copy. If opening returned no window,
        // it goes to this one.
        var opened = DocumentOpener.OpenFile(path);
        if (opened is not null) opened.Editor.RaiseNotice(message);
        else Editor.RaiseNotice(message);
    }

    /// <summary>
    /// Written under a name nothing else occupies and put in place at the end,
    /// so a disk that fills midway leaves no finished file behind.
    /// </summary>
    internal static void WriteCopy(string path, byte[] data)
    {
        // A hidden temporary name in the same folder as the target: report.pdf becomes
        // ".report.pdf.<8 hex digits>.tmp". Being in the same folder keeps the final Move on one
        // file system.
        string temp = Path.Combine(Path.GetDirectoryName(path) ?? ".",
            "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            File.WriteAllBytes(temp, data);
            // Outside Windows, an existing target's Unix permissions are copied to the temporary
            // file before it replaces the target. If that fails, the write goes ahead anyway.
            if (File.Exists(path) && !OperatingSystem.IsWindows())
                try { File.SetUnixFileMode(temp, File.GetUnixFileMode(path)); } catch { }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // The temporary file is removed and the error is thrown again for the caller to
            // report. A failed delete is ignored so it does not hide the first error.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    public void ReduceForChecks() => ReduceFileSize();

    /// <summary>
    /// Writes a lighter copy and confirms how much it saved.
    /// </summary>
    private void ReduceFileSize()
    {
        if (Editor.State != DocumentEditor.EditorState.Ready) return;
        // A null result means no copy was written, and no notice is shown.
        var saved = ReduceFileSizeWindow.Ask(this);
        if (saved is null) return;
        ShowNotice(string.Format(Strings.Reduce_Saved, FileSizeText.Format(saved.BytesSaved)),
            "\uF299", AppTheme.SuccessBrush, stays: false);
    }

    /// <summary>
    /// A notice that either stays while its state lasts or hides itself
    /// after a few seconds.
    /// </summary>
    private void ShowNotice(string message, string glyph, IBrush brush, bool stays)
    {
        NoticeText.Text = message;
        NoticeGlyph.Text = glyph;
        NoticeGlyph.Foreground = brush;
        NoticeBar.IsVisible = true;
        _stateNotice = stays;
        // Any running timer is stopped. A state notice gets no timer; a passing notice restarts
        // the timer, so every new message gets the full 8 seconds.
        _noticeTimer?.Stop();
        if (stays) return;
        if (_noticeTimer is null)
        {
            _noticeTimer = new Avalonia.Threading.DispatcherTimer(Avalonia.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(8),
            };
            // The single timer is made once and reused. On its tick it hides the notice only if a
            // state notice has not taken the bar in the meantime.
            _noticeTimer.Tick += (_, _) => { _noticeTimer.Stop(); if (!_stateNotice) HideNotice(); };
        }
        _noticeTimer.Start();
    }

    private void HideNotice()
    {
        _noticeTimer?.Stop();
        NoticeBar.IsVisible = false;
        _stateNotice = false;
    }

    private void UpdateSignatureBar()
    {
        // Unsigned documents get no signature bar.
        if (!Editor.IsSigned)
        {
            SignatureBar.IsVisible = false;
            return;
        }
        SignatureBar.IsVisible = true;

        // While the check runs, the bar shows a progress line and the neutral bar brush in place
        // of a status.
        if (Editor.IsCheckingSignatures)
        {
            // Still checking: a progress bar instead of a verdict.
            SignatureBarProgress.IsVisible = true;
            SignatureBarGlyph.IsVisible = false;
            SignatureBarTitle.Text = Strings.Signatures_Checking;
            SignatureBarDetail.Text = "";
            SignatureBar.Background = AppTheme.Brush("PdfBarBrush");
            return;
        }

        // The worst status leads; the others are counted.
        var statuses = Editor.Signatures
            .Select(signature => SignatureStatus.Of(signature, Editor.TrustOf(signature)))
            .ToList();
        // The status with the lowest Rank leads the bar.
        var worst = statuses.OrderBy(status => status.Rank).First();
        SignatureBarProgress.IsVisible = false;
        SignatureBarGlyph.IsVisible = true;
        SignatureBarGlyph.Text = worst.Glyph;
        SignatureBarGlyph.Foreground = worst.Brush;
        // Extra signatures are counted after the leading title: three signatures show the worst
        // one's title and "2" more.
        SignatureBarTitle.Text = statuses.Count > 1 ? string.Format(Strings.Status_AndMore, worst.Title, statuses.Count - 1) : worst.Title;
        // Two spaces separate the detail from the title. The tooltip holds the full detail,
        // because the line may be cut short with an ellipsis.
        SignatureBarDetail.Text = worst.Detail.Length > 0 ? "  " + worst.Detail : "";
        ToolTip.SetTip(SignatureBarDetail, worst.Detail.Length > 0 ? worst.Detail : null);
        SignatureBar.Background = worst.Background;
    }
}
