using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>A failure carrying the engine's error kind; the detail string is for logs, never UI.</summary>
public sealed class PdfException : Exception
{
    public PdfException(PdfError error, string? detail = null) : base(detail ?? error.ToString())
    {
        Error = error;
    }

    public PdfError Error { get; }

    /// <summary>
    /// Reads PDFium's last error, so call it right after the failed load, before any other PDFium
    /// call can replace it. Codes not matched here are reported as Damaged.
    /// </summary>
    internal static PdfException LastLoadError() => Native.FPDF_GetLastError() switch
    {
        4 => new PdfException(PdfError.PasswordRequired),
        5 => new PdfException(PdfError.UnsupportedSecurity),
        2 => new PdfException(PdfError.NotFound),
        _ => new PdfException(PdfError.Damaged),
    };
}
