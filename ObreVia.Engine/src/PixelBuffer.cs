namespace ObreVia.Engine;

/// <summary>
/// Tightly packed BGRA pixels in top-left row order — the layout of FPDF_FORMAT_BGRA.
/// </summary>
public sealed class PixelBuffer
{
    public PixelBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        // Four bytes per pixel and no row padding, matching Stride.
        Data = new byte[width * height * 4];
    }

    public int Width { get; }

    public int Height { get; }

    public byte[] Data { get; }

    /// <summary>Bytes per row — no padding.</summary>
    public int Stride => Width * 4;

    /// <summary>The pixel at (<paramref name="x"/>, <paramref name="y"/>) as 8-bit R, G and B.</summary>
    public (int R, int G, int B) Color(int x, int y)
    {
        // No bounds check beyond the array's own: x past Width reads into the next row.
        int offset = y * Stride + x * 4;
        // Stored order is B, G, R, A, so the bytes are read in reverse to return R, G, B.
        return (Data[offset + 2], Data[offset + 1], Data[offset]);
    }
}
