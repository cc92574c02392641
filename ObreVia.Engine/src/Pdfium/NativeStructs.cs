/*
 * Mirrors PDFium's C structs with sequential layout for P/Invoke, so field order and types must
 * match the native definitions.
 */
namespace ObreVia.Engine.Pdfium;

using System.Runtime.InteropServices;

/// <summary>FS_MATRIX.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_MATRIX
{
    /// <summary>
    /// Affine matrix in PDF order: x' = A·x + C·y + E, y' = B·x + D·y + F.
    /// </summary>
    public float A, B, C, D, E, F;
}

/// <summary>FS_QUADPOINTSF: four corners.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_QUADPOINTSF
{
    public float X1, Y1, X2, Y2, X3, Y3, X4, Y4;
}

/// <summary>FS_RECTF: left, top, right, bottom.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_RECTF
{
    public float Left, Top, Right, Bottom;
}

/// <summary>FS_SIZEF.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_SIZEF
{
    public float Width, Height;
}

/// <summary>Layout of FPDF_LIBRARY_CONFIG.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FPDF_LIBRARY_CONFIG
{
    public int Version;
    /// <summary>
    /// nint holds native pointers at the process's word size.
    /// </summary>
    public nint UserFontPaths;
    public nint Isolate;
    public uint V8EmbedderSlot;
}
