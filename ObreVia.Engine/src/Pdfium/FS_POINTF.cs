/*
 * Sequentially laid-out pair of float coordinates, so its memory layout matches a native structure
 * of two consecutive floats.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

[StructLayout(LayoutKind.Sequential)]
public struct FS_POINTF
{
    public float X;
    public float Y;

    public FS_POINTF(float x, float y)
    {
        X = x;
        Y = y;
    }
}
