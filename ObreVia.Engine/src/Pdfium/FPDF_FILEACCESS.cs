using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>
/// FPDF_FILEACCESS - a file pdfium reads by ranges through <see cref="m_GetBlock"/>. Passed by
/// layout: field order and sizes must stay as they are.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FPDF_FILEACCESS
{
    /// <summary>Length in bytes (C <c>unsigned long</c>).</summary>
    public nuint m_FileLen;

    /// <summary>
    /// Gets <see cref="m_Param"/>, the position, the buffer and the size; nonzero means read.
    /// </summary>
    public delegate* unmanaged<void*, uint, byte*, uint, int> m_GetBlock;

    public void* m_Param;
}
