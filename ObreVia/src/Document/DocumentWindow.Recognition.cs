using System;
using Avalonia.Controls;
using ObreVia.Create;
using ObreVia.Engine;

namespace ObreVia.Document;

/// Turning a document's pictures back into text: the bar, the menu item,
/// and the recognition itself.
public partial class DocumentWindow
{
    /// The scan bar and the Tools menu: recognition belongs to the document,
    /// the bar to the ones it cannot help (scans are text as pictures).
    private void SetUpRecognition()
    {
        ScanBarButton.Click += (_, _) =>
        {
            // One button does both jobs: it starts recognition when none is running and cancels
            // one that is.
            if (Editor.Recognition == null) Editor.RecognizeText();
            else Editor.CancelRecognition();
        };
        Editor.PropertyChanged += RecognitionChanged;
        UpdateScanBar();
    }

    private void RecognitionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DocumentEditor.Recognition)
            or nameof(DocumentEditor.IsScan) or nameof(DocumentEditor.State))
            UpdateScanBar();
    }

    private void UpdateScanBar()
    {
        var progress = Editor.Recognition;
        bool ready = Editor.State == DocumentEditor.EditorState.Ready;
        // The bar shows on a ready document that looks scanned, and stays up while recognition is
        // running.
        ScanBar.IsVisible = ready && (progress != null || Editor.IsScan);
        if (progress == null)
        {
            ScanBarProgress.IsVisible = false;
            ScanBarGlyph.IsVisible = true;
            ScanBarText.Text = ObreVia.Resources.Strings.Recognize_ScanHint;
            ScanBarButton.Content = ObreVia.Resources.Strings.Tools_RecognizeText;
            ScanBarButton.IsEnabled = Editor.CanRecognizeText;
            return;
        }
        ScanBarGlyph.IsVisible = false;
        ScanBarProgress.IsVisible = true;
        // A total of 0 means pages are still being counted. The bar spins then, and Maximum stays
        // at least 1.
        ScanBarProgress.IsIndeterminate = progress.Total == 0;
        ScanBarProgress.Maximum = Math.Max(progress.Total, 1);
        ScanBarProgress.Value = progress.Done;
        ScanBarText.Text = progress.Total == 0 ? ObreVia.Resources.Strings.Recognize_Looking
            : string.Format(ObreVia.Resources.Strings.Recognize_Progress,
                Math.Min(progress.Done + 1, progress.Total), progress.Total);
        ScanBarButton.Content = ObreVia.Resources.Strings.Common_Cancel;
        // After cancelling, the button stays disabled until recognition actually stops.
        ScanBarButton.IsEnabled = !progress.IsCancelled;
    }
}
