using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>
/// The editor's view of the viewer canvas.
/// </summary>
public interface IEditorCanvas
{
    void EditorWillChange();
    void EditorReloaded();
    void EditorNeedsDisplay(IReadOnlyCollection<int> pages);
    /// <summary>
    /// Narrower than the overload above: one rectangle on one page.
    /// </summary>
    void EditorNeedsDisplay(int page, PdfRect rect);
    /// <summary>
    /// A null rect means no particular region.
    /// </summary>
    void EditorShow(int page, PdfRect? rect = null);
    void EditorOverlayChanged();
    void EditorCursorChanged(int kind);
}
