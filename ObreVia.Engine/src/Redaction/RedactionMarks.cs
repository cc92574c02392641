/*
 * Writes redaction marks into a PDF as an incremental update and reads them back. Add groups the
 * requested areas by page, creates one Redact annotation per area, appends them to the page's
 * Annots, and saves only when some page changed. Read walks each page's Annots, keeps annotations
 * that IsMark accepts, and turns each into rectangles through Areas, which prefers QuadPoints and
 * falls back to Rect via RectOf. Count opens the bytes and totals what Read finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Redaction;

/// <summary>A placed redaction mark awaiting its application.</summary>
public static class RedactionMarks
{
    public static byte[] Add(byte[] data, string password, IEnumerable<RedactionArea> areas)
    {
        PdfFile file = PdfFile.Open(data, password, true);
        PdfUpdate update = new(file);
        List<PdfReference> pages = file.Pages();
        (uint R, uint G, uint B, _) = OutlineColor.Bytes;
        bool changed = false;
        // Empty rectangles are dropped before grouping, and grouping by page means each page
        // dictionary is rewritten once however many areas it receives.
        foreach (IGrouping<int, RedactionArea> group in areas.Where(area => !area.Rect.IsEmpty).GroupBy(area => area.Page))
        {
            // Areas whose page index is outside the document are skipped without error.
            if (group.Key < 0 || group.Key >= pages.Count)
            {
                continue;
            }
            PdfReference reference = pages[group.Key];
            if (file.Get(reference) is not PdfDictionary original)
            {
                throw new PdfException(PdfError.Damaged);
            }
            PdfDictionary page = original.Copy() ?? throw new PdfException(PdfError.Damaged);
            List<PdfObject> annots = [];
            foreach (RedactionArea area in group)
            {
                PdfRect rect = area.Rect;
                // Each annotation gets a fresh upper-case GUID as its name and the current local
                // time as its modification date; P points back at the page.
                PdfDictionary annotation = new()
                {
                    ["Type"] = new PdfName("Annot"),
                    ["Subtype"] = new PdfName("Redact"),
                    ["Rect"] = new PdfArray([new PdfNumber(rect.MinX), new PdfNumber(rect.MinY), new PdfNumber(rect.MaxX), new PdfNumber(rect.MaxY)]),
                    ["C"] = new PdfArray([new PdfNumber(R / 255.0), new PdfNumber(G / 255.0), new PdfNumber(B / 255.0)]),
                    ["IC"] = new PdfArray([new PdfNumber(0), new PdfNumber(0), new PdfNumber(0)]),
                    ["NM"] = PdfString.FromText(Guid.NewGuid().ToString().ToUpperInvariant()),
                    ["M"] = PdfString.FromText(PdfDocument.PdfDate(DateTimeOffset.Now)),
                    ["P"] = reference,
                };
                annots.Add(update.Add(annotation));
            }
            // An Annots reference to an array has that array object replaced while the page keeps
            // its reference; an inline array is extended; otherwise, including a reference that
            // does not resolve to an array, a new array holding only the new annotations is set.
            if (page["Annots"] is PdfReference annotsReference && file.Get(annotsReference) is PdfArray existing)
            {
                update.Set(annotsReference, new PdfArray([.. existing.Items, .. annots]));
            }
            else if (page["Annots"] is PdfArray inline)
            {
                page["Annots"] = new PdfArray([.. inline.Items, .. annots]);
            }
            else
            {
                page["Annots"] = new PdfArray(annots);
            }
            update.Set(reference, page);
            changed = true;
        }
        // With no change the original bytes are returned, so no empty update is saved.
        return changed ? update.Save(out _) : data;
    }

    /// <summary>The redaction marks of a document: page → each rectangle of each mark.</summary>
    public static Dictionary<int, List<List<PdfRect>>> Read(PdfFile file)
    {
        Dictionary<int, List<List<PdfRect>>> result = [];
        List<PdfReference> pages = file.Pages();
        for (int index = 0; index < pages.Count; index++)
        {
            // Pages that are not dictionaries or have no Annots array contribute nothing.
            if (file.Get(pages[index]) is not PdfDictionary page ||
                file.Resolve(page["Annots"]) is not PdfArray annots)
            {
                continue;
            }
            foreach (PdfObject item in annots.Items)
            {
                if (file.Resolve(item) is not PdfDictionary annotation || !IsMark(annotation))
                {
                    continue;
                }
                List<PdfRect> areas = Areas(file, annotation);
                // Marks with no usable rectangle are dropped, so a page key exists only when it
                // has at least one mark with area.
                if (areas.Count == 0)
                {
                    continue;
                }
                if (!result.TryGetValue(index, out List<List<PdfRect>>? list))
                {
                    result[index] = list = [];
                }
                list.Add(areas);
            }
        }
        return result;
    }

    public static int Count(byte[] data, string password) => Read(PdfFile.Open(data, password, true)).Values.Sum(list => list.Count);

    /// <summary>
    /// Covers both the standard Redact subtype and Square annotations carrying the ObreVia
    /// marker.
    /// </summary>
    internal static bool IsMark(PdfDictionary annotation) =>
        IsForeignMark(annotation) ||
        IsOurMark(annotation);

    /// <summary>
    /// Any annotation with the Redact subtype matches, including those Add writes.
    /// </summary>
    internal static bool IsForeignMark(PdfDictionary annotation) => (annotation["Subtype"] as PdfName)?.Value == "Redact";

    /// <summary>An ordinary markup annotation carrying BelsaRel's <c>Redact</c> marker.</summary>
    internal static bool IsOurMark(PdfDictionary annotation)
    {
        if ((annotation["Subtype"] as PdfName)?.Value != "Square" ||
            annotation["ObreVia"] is not PdfString marker)
        {
            return false;
        }
        // The marker text must parse to a markup of the Redact kind; a null parse result gives
        // false.
        return Markup.FromJson(marker.Text)?.Type == Markup.Kind.Redact;
    }

    internal static List<PdfRect> Areas(PdfFile file, PdfDictionary annotation)
    {
        List<PdfRect> areas = [];
        if (file.Resolve(annotation["QuadPoints"]) is PdfArray quads && quads.Count >= 8)
        {
            // Entries that are not numbers become NaN, so only the quadrilateral containing them
            // is skipped.
            double[] numbers = [.. quads.Items.Select(item => (file.Resolve(item) as PdfNumber)?.Value ?? double.NaN)];
            // Every 8 numbers form one quadrilateral of four corners; with 12 numbers only the
            // first 8 are used and the last 4 ignored.
            for (int index = 0; index + 7 < numbers.Length; index += 8)
            {
                List<PdfPoint> corners = [.. Enumerable.Range(0, 4)
                    .Select(k => new PdfPoint(numbers[index + 2 * k], numbers[index + (2 * k) + 1]))];
                if (corners.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y)))
                {
                    continue;
                }
                PdfRect box = PdfRect.Bounds(corners);
                if (!box.IsEmpty)
                {
                    areas.Add(box);
                }
            }
            // Rect is used only when no quadrilateral gave a non-empty box.
            if (areas.Count > 0)
            {
                return areas;
            }
        }
        if (RectOf(file, annotation) is PdfRect rect && !rect.IsEmpty)
        {
            areas.Add(rect);
        }
        return areas;
    }

    internal static PdfRect? RectOf(PdfFile file, PdfDictionary annotation)
    {
        if (file.Resolve(annotation["Rect"]) is not PdfArray array || array.Count < 4)
        {
            return null;
        }
        // Only the first four entries are read; any that is not a number makes the whole rectangle
        // null.
        double?[] numbers = [.. array.Items.Take(4).Select(item => (file.Resolve(item) as PdfNumber)?.Value)];
        if (numbers.Any(v => v is null))
        {
            return null;
        }
        return PdfRect.FromEdges(numbers[0]!.Value, numbers[1]!.Value, numbers[2]!.Value, numbers[3]!.Value);
    }

    /// <summary>How the mark is drawn on the page — a red outline.</summary>
    public static readonly Rgba OutlineColor = Palette.Red;
}
