using ObreVia.Engine.Fonts;
using ObreVia.Engine.Pdfium;
using PdfiumThread = ObreVia.Engine.Pdfium.Pdfium;

namespace ObreVia.Engine.Text;

/// <summary>
/// Writes recognised words onto pages as invisible text, so a scanned page can be searched, selected
/// and copied. One <see cref="GlyphlessFont"/>, made for every character of every word, is loaded
/// once and used for all pages; each word is one text object stretched along its baseline.
/// </summary>
public sealed class InvisibleTextWriter : IDisposable
{
    private readonly PdfDocument _document;
    private readonly Dictionary<int, ushort> _glyphs;
    private nint _font;

    public InvisibleTextWriter(PdfDocument document, List<RecognizedWord> allWords)
    {
        _document = document;
        (byte[] bytes, _glyphs) = GlyphlessFont.Make(
            allWords.SelectMany(word => word.Text.EnumerateRunes().Select(rune => rune.Value)));
        _font = PdfiumThread.Run(() =>
        {
            unsafe
            {
                fixed (byte* data = bytes)
                {
                    // TrueType, loaded as a CID font so that any character can be written.
                    return Native.FPDFText_LoadFont(document.Handle, data, (uint)bytes.Length,
                        Native.FPDF_FONT_TRUETYPE, 1);
                }
            }
        });
    }

    /// <summary>The words of one page, written under whatever the page shows.</summary>
    public void Add(List<RecognizedWord> words, int page)
    {
        if (_font == 0 || words.Count == 0)
        {
            return;
        }
        PdfiumThread.Run(() => _document.KeepingPages(() =>
        {
            if (_document.Page(page) is not { } loaded)
            {
                return 0;
            }
            foreach (RecognizedWord word in words)
            {
                // Characters the font has no glyph for, control characters, are left out.
                string text = string.Concat(word.Text.EnumerateRunes()
                    .Where(rune => _glyphs.ContainsKey(rune.Value)).Select(rune => rune.ToString()));
                int count = text.EnumerateRunes().Count();
                if (count == 0 || word.Height <= 0)
                {
                    continue;
                }
                nint obj = Native.FPDFPageObj_CreateTextObj(_document.Handle, _font, (float)word.Height);
                if (obj == 0)
                {
                    continue;
                }
                Native.FPDFText_SetText(obj, text);
                // 3 draws nothing: the text is there to be found, not seen.
                Native.FPDFTextObj_SetTextRenderMode(obj, 3);
                double dx = word.End.X - word.Start.X;
                double dy = word.End.Y - word.Start.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Every glyph advances by the same share of the size, so one horizontal scale makes
                // the word span its baseline exactly.
                double natural = count * word.Height * GlyphlessFont.Advance / GlyphlessFont.UnitsPerEm;
                (double ux, double uy) = length > 0.01 ? (dx / length, dy / length) : (1.0, 0.0);
                double stretch = length > 0.01 ? length / natural : 1;
                // The baseline is raised by the descender, so the glyph boxes cover the word from
                // its baseline up to its height.
                double rise = -word.Height * GlyphlessFont.Descender / GlyphlessFont.UnitsPerEm;
                Native.FPDFPageObj_Transform(obj, ux * stretch, uy * stretch, -uy, ux,
                    word.Start.X - uy * rise, word.Start.Y + ux * rise);
                Native.FPDFPage_InsertObject(loaded.Handle, obj);
            }
            Native.FPDFPage_GenerateContent(loaded.Handle);
            return 0;
        }));
        // The next read has to be of the page as it is now.
        _document.ReloadPage(page);
    }

    public void Dispose()
    {
        if (_font != 0)
        {
            nint font = _font;
            _font = 0;
            PdfiumThread.Run(() => Native.FPDFFont_Close(font));
        }
    }
}
