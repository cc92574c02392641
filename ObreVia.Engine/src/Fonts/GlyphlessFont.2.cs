namespace ObreVia.Engine.Fonts;

using ObreVia.Engine.Pdfium;

/// <summary>The fallback text font: every printable codepoint maps to the same box glyph,
/// each the same advance apart.</summary>
public static class GlyphlessFont
{
    /// <summary>
    /// Glyph coordinates are in font units, so every metric below is scaled by size over 1000; a 12
    /// pt font advances 6 pt per character.
    /// </summary>
    public const int UnitsPerEm = 1000;
    public const int Advance = 500;
    public const int Ascender = 800;
    public const int Descender = -200;

    /// <summary>The glyph layout for a set of codepoints, together with the serialised font.
    /// Control characters are left out.</summary>
    public static (byte[] Bytes, Dictionary<int, ushort> Glyphs) Make(IEnumerable<int> characters)
    {
        // One shared outline from descender to ascender, 500 wide, so each glyph fills exactly its
        // advance and the full line height.
        var box = new VectorPath
        {
            Elements =
            [
                PathElement.MoveTo(new PdfPoint(0, Descender)),
                PathElement.LineTo(new PdfPoint(Advance, Descender)),
                PathElement.LineTo(new PdfPoint(Advance, Ascender)),
                PathElement.LineTo(new PdfPoint(0, Ascender)),
                PathElement.ClosePath,
            ],
        };
        // Codepoints below space are dropped, and Distinct keeps ToDictionary from throwing on
        // repeated characters.
        var glyphs = characters
            .Where(c => c >= ' ')
            .Distinct()
            .ToDictionary(c => c, _ => new OutlineFont.Glyph(box, Advance));
        return OutlineFont.Make("GlyphLessFont", Ascender, Descender, glyphs, UnitsPerEm);
    }
}
