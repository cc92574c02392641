using System.Runtime.InteropServices;
using System.Text;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Compare;

/// <summary>
/// The drawing half of the report: the laid-out pages become pdfium pages, one text, box or source
/// page object per operation.
/// </summary>
public static partial class ComparisonReport
{
    /// <summary>
    /// Draws every layout page as a new page of <paramref name="report"/>, <see cref="Layout.Width"/>
    /// by <paramref name="h"/> points. Each face in <paramref name="uses"/> is embedded once, cut
    /// down to the characters it writes where a subset can be made. Runs under the pdfium gate.
    /// </summary>
    private static unsafe void DrawPages(PdfDocument report, Layout layout, double h,
        Dictionary<FontFace, StringBuilder> uses, PdfDocument left, PdfDocument right,
        IProgress<double>? progress, CancellationToken cancel)
    {
        var fonts = new Dictionary<FontFace, nint>();
        try
        {
            foreach (var (face, chars) in uses)
            {
                var data = face.Subset(chars.ToString()) ?? face.Data;
                fixed (byte* bytes = data)
                    // A face pdfium refuses gets handle 0, and its text falls back to Helvetica.
                    fonts[face] = Native.FPDFText_LoadFont(report.Handle, bytes, (uint)data.Length, Native.FPDF_FONT_TRUETYPE, 1);
            }
            for (var index = 0; index < layout.Pages.Count; index++)
            {
                cancel.ThrowIfCancellationRequested();
                var page = Native.FPDFPage_New(report.Handle, index, layout.Width, h);
                if (page == 0) throw new PdfException(PdfError.PageNotAdded);
                try
                {
                    foreach (var op in layout.Pages[index])
                    {
                        switch (op)
                        {
                            case TextOp text:
                                var face = layout.Fonts.Face(text.Text, text.Bold);
                                AddText(report, page, text, face is null ? 0 : fonts[face], h);
                                break;
                            case BoxOp box:
                                AddBox(page, box, h);
                                break;
                            case SourcePageOp source:
                                AddSourcePage(report, page, source, source.Side == CompareSide.Left ? left : right, h);
                                break;
                        }
                    }
                    Native.FPDFPage_GenerateContent(page);
                }
                finally
                {
                    Native.FPDF_ClosePage(page);
                }
                progress?.Report((index + 1.0) / layout.Pages.Count);
            }
        }
        finally
        {
            foreach (var font in fonts.Values)
                if (font != 0) Native.FPDFFont_Close(font);
        }
    }

    /// <summary>
    /// A rectangle filled, stroked or both; the layout's top-down y is turned into PDF's bottom-up y.
    /// </summary>
    private static unsafe void AddBox(nint page, BoxOp box, double pageHeight)
    {
        var r = box.Rect;
        var bottom = (float)(pageHeight - r.Y - r.Height);
        var path = Native.FPDFPageObj_CreateNewPath((float)r.X, bottom);
        if (path == 0) return;
        Native.FPDFPath_LineTo(path, (float)(r.X + r.Width), bottom);
        Native.FPDFPath_LineTo(path, (float)(r.X + r.Width), bottom + (float)r.Height);
        Native.FPDFPath_LineTo(path, (float)r.X, bottom + (float)r.Height);
        Native.FPDFPath_Close(path);
        if (box.Fill is { } fill)
        {
            var (red, green, blue, alpha) = fill.Bytes;
            Native.FPDFPageObj_SetFillColor(path, red, green, blue, alpha);
        }
        if (box.Stroke is { } stroke)
        {
            var (red, green, blue, alpha) = stroke.Bytes;
            Native.FPDFPageObj_SetStrokeColor(path, red, green, blue, alpha);
            Native.FPDFPageObj_SetStrokeWidth(path, (float)box.Width);
            if (box.Dashed)
            {
                float* dash = stackalloc float[] { 3, 2 };
                ReportNative.SetDashArray(path, dash, 2, 0);
            }
        }
        // Fill mode 1 is FPDF_FILLMODE_ALTERNATE, 0 no fill.
        Native.FPDFPath_SetDrawMode(path, box.Fill is null ? 0 : 1, box.Stroke is null ? 0 : 1);
        // Multiply lets the text under a highlight show through at full strength.
        if (box.Multiply) ReportNative.SetBlendMode(path, "Multiply");
        Native.FPDFPage_InsertObject(page, path);
    }

    /// <summary>pdfium imports only the report draws with: dashed outlines and multiplied highlights.</summary>
    private static unsafe class ReportNative
    {
#pragma warning disable SYSLIB1054
        [DllImport("pdfium", EntryPoint = "FPDFPageObj_SetDashArray", ExactSpelling = true)]
        public static extern int SetDashArray(nint pageObject, float* dashes, nuint count, float phase);

        [DllImport("pdfium", EntryPoint = "FPDFPageObj_SetBlendMode", ExactSpelling = true)]
        public static extern void SetBlendMode(nint pageObject, [MarshalAs(UnmanagedType.LPStr)] string mode);
#pragma warning restore SYSLIB1054
    }
}
