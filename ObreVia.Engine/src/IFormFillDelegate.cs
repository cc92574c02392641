using System;

namespace ObreVia.Engine;

// The engine half of the form boundary: pdfium calls these back while a form is worked with.
// Implementations must return quickly.

public interface IFormFillDelegate
{
    /// <summary>pdfium invalidated part of a page; the rect is in page space for the given page index.</summary>
    void FormNeedsDisplay(int page, PdfRect rect);

    /// <summary>pdfium wants the whole form redrawn.</summary>
    void FormDidChange();

    /// <summary>The widget under the pointer wants another cursor.</summary>
    void FormWantsCursor(int kind);

    /// <summary>A widget asked to open a URL.</summary>
    void FormWantsToOpen(Uri url);

    /// <summary>A widget asked to go to a page.</summary>
    void FormWantsToShowPage(int index);

    /// <summary>A widget asked for a named action the engine does not perform itself (save, print, ...).</summary>
    void FormWantsNamedAction(string name);
}
