using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>
/// Glue for PDFium's read callback: copies from a pinned source buffer.
/// </summary>
internal static class PdfiumData
{
    /// <summary>
    /// Sequential layout, because PDFium gets this struct's address as the callback's parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Source
    {
        public unsafe byte* Base;
        public int Count;
    }

    /// <summary>
    /// A file access that reads from <paramref name="source"/>, which must stay pinned for as long
    /// as PDFium reads it.
    /// </summary>
    public static unsafe FPDF_FILEACCESS Access(Source* source) => new()
    {
        m_FileLen = (nuint)source->Count,
        m_GetBlock = &GetBlock,
        m_Param = source,
    };

    // The callbacks PDFium reads ranges through return nonzero on success: a range PDFium asks for
    // outside the buffer must fail the read, not come back zero-filled.
    [UnmanagedCallersOnly]
    private static unsafe int GetBlock(void* param, uint position, byte* destination, uint size)
    {
        var source = (Source*)param;
        // The widening to long keeps position + size from wrapping around in uint arithmetic
        // before the bounds check.
        if ((long)position + size > source->Count) return 0;
        System.Buffer.MemoryCopy(source->Base + position, destination, size, size);
        return 1;
    }
}
