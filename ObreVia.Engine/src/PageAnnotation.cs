using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>One annotation in a page snapshot: /Subtype, /Rect, and the markup behind it, if any.</summary>
/// <param name="Index">Position in /Annots.</param>
/// <param name="Subtype">PDFium's FPDF_ANNOT_* value.</param>
/// <param name="Contents">A note's text, or a widget's form state.</param>
public sealed record PageAnnotation(
    int Index, int Subtype, PdfRect Rect, Markup? Markup, string Contents, bool IsLocked)
{
    /// <summary>
    /// Text markup (highlight, underline, squiggly, strikeout) stays with its text; the rest can be
    /// grabbed, and all but notes resize.
    /// </summary>
    public bool CanMove => !IsLocked && Subtype is not (>= 9 and <= 12);

    /// <summary>
    /// Subtype 1 is the note: it can move but never resizes.
    /// </summary>
    public bool CanResize => CanMove && Subtype != Native.FPDF_ANNOT_TEXT;

    public bool IsNote => Subtype == Native.FPDF_ANNOT_TEXT;

    public bool IsStamp => Subtype == Native.FPDF_ANNOT_STAMP;

    public bool IsInk => Subtype == Native.FPDF_ANNOT_INK;

    /// <summary>
    /// A redaction mark: a PDF redact annotation (subtype 28), or one of the app's marks.
    /// </summary>
    public bool IsRedactionMark => Subtype == Native.FPDF_ANNOT_REDACT || Markup?.Type == Engine.Markup.Kind.Redact;
}
