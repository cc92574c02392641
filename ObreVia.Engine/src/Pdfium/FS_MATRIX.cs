using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>FS_MATRIX - an affine transform, six floats.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_MATRIX
{
    /// <summary>
    /// A, B, C, D are the linear part; E and F the translation.
    /// </summary>
    public float A;
    public float B;
    public float C;
    public float D;
    public float E;
    public float F;
}
