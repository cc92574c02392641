/*
 * Sequential layout mirroring pdfium's native library configuration struct, field for field.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

[StructLayout(LayoutKind.Sequential)]
internal struct FPDF_LIBRARY_CONFIG
{
    public int Version;
    public nint UserFontPaths;
    public nint Isolate;
    public uint V8EmbedderSlot;
}
