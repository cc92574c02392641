namespace ObreVia.Engine;

/// <summary>The receiver of form-triggered actions and invalidations.</summary>
public interface IFormFillDelegate
{
    /// <summary>
    /// The rectangle is in page space for the given page index.
    /// </summary>
    void FormNeedsDisplay(int page, PdfRect rect);

    void FormDidChange();

    void FormWantsCursor(int kind);

    void FormWantsToOpen(Uri url);

    void FormWantsToShowPage(int index);

    void FormWantsNamedAction(string name);
}
