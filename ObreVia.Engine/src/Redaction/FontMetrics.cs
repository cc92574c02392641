/*
 * Measures how far each character code advances the pen in a font, and records the font's ascent
 * and descent, so later steps know the size of each glyph. FontMetrics caches advances per code,
 * and FontProbe.Measure fills in only the codes that are still missing. Measure builds a throwaway
 * PDF with one page per font, showing each code twice at size 1000. It renders that PDF with
 * Pdfium and subtracts the positions of each pair to get the advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine.Redaction;

/// <summary>What one font program says about its own glyphs.</summary>
public sealed class FontMetrics
{
    /// <summary>
    /// Ascent and descent start at 0.8 and -0.2 em and stay there unless a probe reads usable
    /// values from the font.
    /// </summary>
    public FontMetrics(FontCodec codec)
    {
        Codec = codec;
        Advances = new Dictionary<ulong, (double X, double Y)>();
        Ascent = 0.8;
        Descent = -0.2;
    }

    public FontCodec Codec { get; }
    /// <summary>
    /// Keyed by CharCode.Key, so the same value at two byte lengths is stored as two entries; the
    /// values are in ems.
    /// </summary>
    public Dictionary<ulong, (double X, double Y)> Advances { get; }
    public double Ascent { get; set; }
    public double Descent { get; set; }
    /// <summary>
    /// Once set, later Measure calls skip this font entirely.
    /// </summary>
    public bool Failed { get; set; }

    public bool Knows(CharCode code) => Advances.ContainsKey(code.Key);
    public (double X, double Y)? Advance(CharCode code) => Advances.TryGetValue(code.Key, out var a) ? a : null;
}

internal static class FontProbe
{
    /// <summary>Draws each uncovered code twice and subtracts.</summary>
    public static unsafe void Measure(PdfFile file,
        IReadOnlyList<(FontMetrics Metrics, PdfObject Font, IReadOnlyCollection<CharCode> Codes)> requests)
    {
        // Only codes that are not yet known are kept, and duplicates are merged by key; fonts with
        // nothing left to measure drop out.
        var pending = requests
            .Where(r => !r.Metrics.Failed && r.Metrics.Codec.Supported)
            .Select(r => (r.Metrics, r.Font, Codes: r.Codes
                .Where(c => !r.Metrics.Knows(c)).DistinctBy(c => c.Key).ToList()))
            .Where(r => r.Codes.Count > 0)
            .ToList();
        if (pending.Count == 0) return;

        // One throwaway document with one page per font, all loaded together.
        var store = new PdfUpdate(file);
        // A null placeholder reserves the reference, so each page can name its Parent before the
        // Pages dictionary exists; Set fills it in after the loop.
        var pagesRef = store.Add(PdfNull.Instance);
        var kids = new PdfArray();

        foreach (var request in pending)
        {
            var content = new StringBuilder();
            foreach (var code in request.Codes)
            {
                // The font size is the measuring stick: 1 unit of text space is one thousandth of an em,
                // which is the unit every width in a font is expressed in.
                var hex = Convert.ToHexString(code.Bytes);
                // The two Tj operators sit in one text block, so the second glyph starts exactly
                // where the first one's advance left the pen.
                content.Append("BT /F 1000 Tf <").Append(hex).Append("> Tj <").Append(hex).Append("> Tj ET\n");
            }

            var stream = new PdfStream(new PdfDictionary(), Encoding.ASCII.GetBytes(content.ToString()));
            var page = new PdfDictionary
            {
                ["Type"] = new PdfName("Page"),
                ["Parent"] = pagesRef,
                ["MediaBox"] = new PdfArray([new PdfNumber(0), new PdfNumber(0), new PdfNumber(1000), new PdfNumber(1000)]),
                ["Resources"] = new PdfDictionary { ["Font"] = new PdfDictionary { ["F"] = request.Font } },
                ["Contents"] = store.Add(stream),
            };
            kids.Items.Add(store.Add(page));
        }

        store.Set(pagesRef, new PdfDictionary { ["Type"] = new PdfName("Pages"), ["Kids"] = kids, ["Count"] = new PdfNumber(kids.Count) });
        var catalog = store.Add(new PdfDictionary { ["Type"] = new PdfName("Catalog"), ["Pages"] = pagesRef });
        var bytes = new PdfRewrite(number => store.Get(new PdfReference(number, 0)))
            .Write(new PdfDictionary { ["Root"] = catalog }, "1.7");

        using var document = new PdfDocument(bytes);
        for (var p = 0; p < pending.Count; p++)
        {
            var (metrics, _, codes) = pending[p];
            document.WithPage(p, page =>
            {
                // Page p belongs to pending[p] because kids were added in that order. Objects are
                // paired by index, so any count other than two per code would misalign every pair.
                if (Native.FPDFPage_CountObjects(page.Handle) != codes.Count * 2) { metrics.Failed = true; return; }
                for (var i = 0; i < codes.Count; i++)
                {
                    var first = Native.FPDFPage_GetObject(page.Handle, 2 * i);
                    var second = Native.FPDFPage_GetObject(page.Handle, 2 * i + 1);

                    FS_MATRIX firstMatrix, secondMatrix;
                    if (Native.FPDFPageObj_GetType(first) != Native.FPDF_PAGEOBJ_TEXT
                        || Native.FPDFPageObj_GetMatrix(first, &firstMatrix) == 0
                        || Native.FPDFPageObj_GetMatrix(second, &secondMatrix) == 0)
                    {
                        metrics.Failed = true; return;
                    }

                    // If the first origin is at E=0 and the second at E=556, the X advance is
                    // 0.556 em; vertical fonts show up through F instead.
                    metrics.Advances[codes[i].Key] = ((secondMatrix.E - firstMatrix.E) / 1000.0, (secondMatrix.F - firstMatrix.F) / 1000.0);
                    if (i == 0)
                    {
                        // Ascent and descent come from the font program itself.
                        var font = Native.FPDFTextObj_GetFont(first);
                        float ascent, descent;
                        // An ascent-to-descent span outside 300 to 3000 keeps the defaults; ascent
                        // 900 and descent -200 span 1100 and become 0.9 and -0.2.
                        if (font != 0
                            && Native.FPDFFont_GetAscent(font, 1000f, &ascent) != 0
                            && Native.FPDFFont_GetDescent(font, 1000f, &descent) != 0
                            && ascent - descent is > 300 and < 3000)
                        { metrics.Ascent = ascent / 1000.0; metrics.Descent = descent / 1000.0; }
                    }
                }
            });
        }
    }


    /// <summary>
    /// The key is printed in hex with its length in the high bits, so one-byte code 0x41 shows as
    /// 100000041.
    /// </summary>
    public static string Describe(FontMetrics metrics) => string.Join(" ",
        metrics.Advances.Select(pair => FormattableString.Invariant($"{pair.Key:X}={pair.Value.X:0.###}")));
}
