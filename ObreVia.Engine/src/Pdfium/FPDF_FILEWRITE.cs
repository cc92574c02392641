using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>
/// FPDF_FILEWRITE - the sink pdfium saves through, one block at a time. Passed by layout: field
/// order and sizes must stay as they are.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FPDF_FILEWRITE
{
    /// <summary>The only version pdfium knows.</summary>
    public const int MajorVersion = 1;

    public int version;

    /// <summary>
    /// Gets the struct itself, the block and its length (C <c>unsigned long</c>, read as its low
    /// half); nonzero means written.
    /// </summary>
    public delegate* unmanaged<FPDF_FILEWRITE*, void*, uint, int> WriteBlock;
}
