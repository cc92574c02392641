using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>FS_QUADPOINTSF - one quad, four (x, y) floats in pdfium text space.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_QUADPOINTSF
{
    /// <summary>
    /// Sequential layout: the eight floats must stay in this order to match pdfium.
    /// </summary>
    public float X1;
    public float Y1;
    public float X2;
    public float Y2;
    public float X3;
    public float Y3;
    public float X4;
    public float Y4;
}
