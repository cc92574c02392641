using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>FS_SIZEF - two floats, width/height in page points.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_SIZEF
{
    /// <summary>
    /// Width comes first; swapping the fields swaps them on the native side too.
    /// </summary>
    public float Width;
    public float Height;
}
