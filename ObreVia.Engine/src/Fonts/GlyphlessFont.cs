namespace ObreVia.Engine.Fonts;

/// <summary>
/// Tiny embedded fallback when no system font is usable (minimal Linux/CI). Every added codepoint
/// maps to one shared empty box, layout matches the real font, only glyph paint is missing.
/// </summary>
public static class GlyphlessFont
{
    public const int UnitsPerEm = 1000;
    public const int Advance = 500;
    public const int Ascender = 800;
    public const int Descender = -200;

    public static (byte[] Bytes, Dictionary<int, ushort> Cids) Make(IEnumerable<int> characters)
    {
        var box = new VectorPath { Elements =
        [
            PathElement.MoveTo(new PdfPoint(0, Descender)),
            PathElement.LineTo(new PdfPoint(Advance, Descender)),
            PathElement.LineTo(new PdfPoint(Advance, Ascender)),
            PathElement.LineTo(new PdfPoint(0, Ascender)),
            PathElement.ClosePath,
        ] };
        // Codepoints below 32 get no glyph, and Distinct keeps ToDictionary from throwing on a
        // repeated character; every entry shares the one box and the same 500-unit advance.
        var glyphs = characters.Where(c => c >= 32).Distinct()
            .ToDictionary(c => c, _ => new OutlineFont.Glyph(box, Advance));
        return OutlineFont.Make("GlyphLessFont", Ascender, Descender, glyphs, UnitsPerEm);
    }
}
