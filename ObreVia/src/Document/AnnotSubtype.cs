namespace ObreVia.Document;

/// <summary>
/// The annotation kinds, numbered as PDFium numbers them (FPDF_ANNOT_*), for telling apart the
/// <see cref="ObreVia.Engine.PageAnnotation.Subtype"/> of annotations the app did not make itself.
/// </summary>
public static class AnnotSubtype
{
    public const int Text = 1;
    public const int FreeText = 3;
    public const int Square = 5;
    public const int Circle = 6;
    public const int Highlight = 9;
    public const int Underline = 10;
    public const int Squiggly = 11;
    public const int StrikeOut = 12;
    public const int Stamp = 13;
    public const int Ink = 15;
}
