/*
 * Holds the entry point FontFace.Subset calls to cut a font to chosen glyph ids, along with
 * package flag constants and allocation callbacks callable from unmanaged code. For every input
 * the entry point hands back null, which FontFace.Subset passes on unchanged.
 */
using System.Runtime.InteropServices;

namespace ObreVia.Engine.Fonts;

/// <summary>
/// Outline-font subsetting to a given list of glyph ids.
/// </summary>
internal static class FontSubsetter
{
    private const ushort TTFCFP_FLAGS_SUBSET = 1 << 0;
    private const ushort TTFCFP_FLAGS_GLYPHLIST = 1 << 3;
    private const ushort TTFCFP_FLAGS_TTC = 1 << 2;
    private const ushort TTFCFP_SUBSET = 0;
    private const ushort TTFCFP_MS_PLATFORMID = 3;
    private const ushort TTFCFP_UNICODE_CHAR_SET = 1;
    private const ushort TTFCFP_LANG_KEEP_ALL = 0;

    /// <summary>
    /// The font cut down to <paramref name="glyphIds"/>, keeping every glyph id in place. The
    /// font-package library the flags above are for exists only on Windows, so on Linux no subset
    /// is made: null, which callers take as "keep the whole font".
    /// </summary>
    public static byte[]? Subset(byte[] font, ushort[] glyphIds) => null;

    /// <summary>
    /// A zero size is raised to one byte, so even an empty request gets its own block.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void* Allocate(nuint size)
        => NativeMemory.Alloc(size == 0 ? 1u : size);

    /// <summary>
    /// As in Allocate, a zero size becomes one byte, so the block is resized rather than given a
    /// zero size.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void* Reallocate(void* memory, nuint size)
        => NativeMemory.Realloc(memory, size == 0 ? 1u : size);

    /// <summary>
    /// Releases blocks from Allocate or Reallocate; both use NativeMemory, so the pairing holds.
    /// </summary>
    [UnmanagedCallersOnly]
    private static unsafe void Free(void* memory) => NativeMemory.Free(memory);
}
