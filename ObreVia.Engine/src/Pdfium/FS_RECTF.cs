using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>FS_RECTF - four floats, left/top/right/bottom, in pdfium page space.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_RECTF
{
    /// <summary>
    /// Left, top, right, bottom as pdfium lays them out, not x, y, width, height.
    /// </summary>
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;
}
