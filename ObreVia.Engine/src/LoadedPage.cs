using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>A page handle owned by a document, with its geometry read once up front.</summary>
public sealed class LoadedPage
{
    private nint _text;

    public unsafe LoadedPage(nint handle, int index)
    {
        Handle = handle;
        Index = index;
        // The visible box (CropBox clipped to MediaBox) is the page everything shows and measures.
        FS_RECTF rect;
        // When PDFium cannot give the box, the full page size is used with its origin at 0,0.
        PdfRect box = Native.FPDF_GetPageBoundingBox(handle, &rect) != 0
            ? PdfRect.FromEdges(rect.Left, rect.Bottom, rect.Right, rect.Top)
            : new PdfRect(0, 0, Native.FPDF_GetPageWidthF(handle), Native.FPDF_GetPageHeightF(handle));
        // Rotation is read once here; later changes to the page's rotation are not seen by
        // Geometry.
        Geometry = new PageGeometry(box, Native.FPDFPage_GetRotation(handle));
    }

    /// <summary>The PDFium page handle. Owned by the document; never released here.</summary>
    public nint Handle { get; }

    /// <summary>Zero-based index within the document.</summary>
    public int Index { get; }

    /// <summary>The page's display model (<see cref="PageGeometry"/>).</summary>
    public PageGeometry Geometry { get; }

    /// <summary>The PDFium text handle, loaded on first use and released by <see cref="DiscardText"/>.</summary>
    public nint Text => _text != 0 ? _text : _text = Native.FPDFText_LoadPage(Handle);

    /// <summary>
    /// Safe to call twice: the handle is zeroed, so the next read of Text loads it again.
    /// </summary>
    internal void DiscardText()
    {
        if (_text != 0)
        {
            // Closed here because Text opened it; the page handle itself stays with the document.
            Native.FPDFText_ClosePage(_text);
            _text = 0;
        }
    }
}
