/*
 * Binds pdfium's image-object and bitmap functions by their exact export names, so managed code
 * can get an image object's bitmap handle and read its width, height, row stride, pixel format and
 * raw pixel buffer.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Redaction;

/// <summary>
/// pdfium imports for reading an image object's pixels.
/// </summary>
internal static class RedactionNative
{
    private const string Lib = "pdfium";
#pragma warning disable SYSLIB1054
    [DllImport(Lib, EntryPoint = "FPDFImageObj_GetBitmap", ExactSpelling = true)]
    public static extern nint ImageBitmap(nint image);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetWidth", ExactSpelling = true)]
    public static extern int BitmapWidth(nint bitmap);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetHeight", ExactSpelling = true)]
    public static extern int BitmapHeight(nint bitmap);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetStride", ExactSpelling = true)]
    public static extern int BitmapStride(nint bitmap);

    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetFormat", ExactSpelling = true)]
    public static extern int BitmapFormat(nint bitmap);

    /// <summary>
    /// Rows in this buffer are BitmapStride bytes apart, which can be more than the width times the
    /// bytes per pixel.
    /// </summary>
    [DllImport(Lib, EntryPoint = "FPDFBitmap_GetBuffer", ExactSpelling = true)]
    public static extern unsafe void* BitmapBuffer(nint bitmap);
}
