/*
 * Redact and RedactInline first use Affected to find which pixel centres fall inside a grown mark,
 * and an image with no such pixel gets null back. An affected XObject goes to RawSamples when its
 * sample layout is known, and otherwise to pdfium through a one-page probe document. Decoded
 * handles colour images and DrawnMask handles stencil masks. Each replacement is Flate-encoded and
 * added to the context's store. Outcomes for XObjects are memoised in _done by object, matrix and
 * marks, so an image drawn again the same way is redacted and counted once.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Text;
using static ObreVia.Engine.Pdfium.Native;

namespace ObreVia.Engine.Redaction;

/// <summary>
/// Image redaction. An image that no mark touches is not even decoded. One that is touched has
/// its covered pixels cleared: images with plain (non-media) filters are unfiltered to their raw
/// samples, anything else is decoded by pdfium to 8-bit gray or RGB. The result is Flate-encoded,
/// and an /SMask or /Mask image is redacted the same way.
/// </summary>
internal sealed class ImageRedactor
{
    /// <summary>Stands for an image that could not be redacted and is to be dropped instead.</summary>
    public static readonly PdfReference Removed = new(0, 0);

    /// <summary>
    /// Supplies object resolution, the output store, the report counters and the source file that
    /// probe documents are built over.
    /// </summary>
    private readonly RedactionContext _context;
    /// <summary>
    /// Holds each outcome, Removed included, so a repeated key returns the earlier reference
    /// without redoing the work or counting the image again.
    /// </summary>
    private readonly Dictionary<string, PdfReference?> _done = new();

    public ImageRedactor(RedactionContext context) => _context = context;

    /// <summary>
    /// Width times height is computed in long and compared with this. For example, 12000 x 10001 =
    /// 120,012,000 is over the cap, so that image is dropped rather than decoded.
    /// </summary>
    private const long MaximumPixels = 120_000_000;

    /// <summary>
    /// Returns null when the image is untouched (every mark misses it); otherwise the reference of
    /// the redacted replacement, or <see cref="Removed"/> when the image had to be dropped.
    /// </summary>
    public PdfReference? Redact(PdfStream image, ContentMatrix ctm, IReadOnlyList<PdfRect> marks,
        PdfDictionary? resources, PdfReference? source)
    {
        var d = image.Dictionary;
        var width = Int(d["Width"]);
        var height = Int(d["Height"]);
        // Int reads a missing or non-numeric Width or Height as 0, so such an image is treated as
        // untouched.
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // Affected also returns null for a matrix with no inverse, so an image drawn with a
        // singular matrix is left alone.
        if (Affected(width, height, ctm, marks) is null)
        {
            return null;
        }

        // Memoise on the object, the matrix and the marks.
        var key = $"{source?.Number.ToString() ?? $"d{RuntimeHelpers.GetHashCode(image)}"}:{ctm.Pdf}:{string.Join<PdfRect>(";", marks)}";
        // The key starts with the object number when a source reference exists, else the stream's
        // identity hash. It then adds the matrix in PDF form and the marks joined by semicolons.
        if (_done.TryGetValue(key, out var done))
        {
            return done;
        }

        var replacement = RedactImage(image, ctm, marks, resources, source);
        _done[key] = replacement;
        // Only null is excluded here, so a dropped image (Removed) also counts as changed.
        if (replacement is not null)
        {
            _context.Report.ImagesChanged++;
        }
        return replacement;
    }

    /// <summary>
    /// The pixel cap is checked before anything is decoded. The raw route is tried first, then
    /// pdfium, then each mask image, and the finished stream is stored last so that it carries the
    /// redacted mask references.
    /// </summary>
    private PdfReference? RedactImage(PdfStream image, ContentMatrix ctm, IReadOnlyList<PdfRect> marks,
        PdfDictionary? resources, PdfReference? source)
    {
        var d = image.Dictionary;
        var width = Int(d["Width"]);
        var height = Int(d["Height"]);
        if ((long)width * height > MaximumPixels)
        {
            return Removed;
        }

        var isMask = Resolve(d["ImageMask"]) is PdfBoolean { Value: true };
        // All on an empty filter list is true, so an unfiltered image also counts as plain.
        var plain = StreamFilters.Filters(d, Resolve).All(f => !StreamFilters.MediaFilters.Contains(f.Item1));
        // A stencil mask is by definition one 1-bit component, so BitsPerComponent and ColorSpace
        // are not read for it.
        var bits = isMask ? 1 : Int(d["BitsPerComponent"]);
        // Components gives 0 for pattern or unresolvable spaces, which keeps such images off the
        // raw route.
        var color = isMask ? 1 : Components(d["ColorSpace"], resources, 0);
        PdfStream? replacement = null;

        // Samples behind plain filters are cleared in place, at the image's own bit depth.
        if (plain && color > 0 && bits is 1 or 2 or 4 or 8 or 16)
        {
            // RawSamples returns null when unfiltering throws or a row layout would exceed int
            // range, and the ??= below then falls back to pdfium.
            replacement = RawSamples(image, width, height, color, bits, ctm, marks);
        }

        replacement ??= isMask
            ? DrawnMask(image, null, width, height, ctm, marks, resources, source)
            : Decoded(image, null, width, height, ctm, marks, resources, source);
        // Both pdfium routes return null on any decoding failure, and the image is then dropped.
        if (replacement is null)
        {
            return Removed;
        }

        // A mask is an image in its own right, drawn with the same matrix and marks. It therefore
        // goes through Redact and shares the memo and the report counter. A colour-key /Mask array
        // is not a stream and is skipped here.
        foreach (var maskKey in new[] { "SMask", "Mask" })
        {
            if (d[maskKey] is { } value && Resolve(value) is PdfStream mask)
            {
                var redacted = Redact(mask, ctm, marks, resources, value as PdfReference);
                if (redacted is not null)
                {
                    // When a mask is untouched (null), the entry copied by Kept stays. When a mask
                    // is dropped, the entry is set to null so the replacement no longer points at
                    // it.
                    replacement.Dictionary[maskKey] = ReferenceEquals(redacted, Removed) ? null : redacted;
                }
            }
        }

        return _context.Store.Add(replacement);
    }

    /// <summary>
    /// Redacts an inline image (the bytes of its BI ... EI operation). Returns null when no mark
    /// touches it; otherwise the reference of an image XObject to draw in its place, or
    /// <see cref="Removed"/>.
    /// </summary>
    public PdfReference? RedactInline(byte[] operation, ContentMatrix ctm, IReadOnlyList<PdfRect> marks,
        PdfDictionary? resources)
    {
        // The operation is parsed as a small content stream. The parameters come from the entries
        // of the BI operator's first operand.
        var begin = new ContentStream(operation).Operations.FirstOrDefault(o => o.Name == "BI");
        var parameters = begin is not null ? begin.Operands.FirstOrDefault().Entries : null;

        // Inline dictionaries may use abbreviated keys, so the short key is tried before the long
        // one. A missing key gives 0, which the size checks below treat as untouched.
        int Get(string shortName, string longName)
        {
            if (!parameters.TryGetValue(shortName, out var value) && !parameters.TryGetValue(longName, out value))
            {
                return 0;
            }

            return (int)value.Number.GetValueOrDefault();
        }

        if (parameters is null)
        {
            return null;
        }

        var width = Get("W", "Width");
        var height = Get("H", "Height");
        // These are the same untouched tests as in Redact.
        if (width <= 0 || height <= 0 || Affected(width, height, ctm, marks) is null)
        {
            return null;
        }

        if ((long)width * height > MaximumPixels)
        {
            return Removed;
        }

        // Inline images never take the raw route. They are rendered as a stencil mask when IM or
        // ImageMask is true, and decoded otherwise.
        var replacement = (parameters.TryGetValue("IM", out var imageMask) || parameters.TryGetValue("ImageMask", out imageMask)) && imageMask.IsTrue
            ? DrawnMask(null, operation, width, height, ctm, marks, resources, null)
            : Decoded(null, operation, width, height, ctm, marks, resources, null);
        // Inline images are not memoised, and they are counted here whether or not a replacement
        // was built.
        _context.Report.ImagesChanged++;
        if (replacement is not null)
        {
            return _context.Store.Add(replacement);
        }

        return Removed;
    }

    /// <summary>
    /// The pixels of a width x height image drawn with <paramref name="ctm"/> whose centres fall
    /// inside a mark grown by half a pixel, or null when there are none.
    /// </summary>
    internal static bool[]? Affected(int width, int height, ContentMatrix ctm, IReadOnlyList<PdfRect> marks)
    {
        // A singular matrix maps the image to no area, so no pixel can be covered.
        if (ctm.Inverted is not { } inverse)
        {
            return null;
        }

        // The padding is half a pixel's extent in page space. For example, a 100 x 50 image drawn
        // with A=200, D=100 and B=C=0 gives padX = (200/100)/2 = 1 and padY = (100/50)/2 = 1.
        var padX = (Math.Abs(ctm.A) / width + Math.Abs(ctm.C) / height) / 2;
        var padY = (Math.Abs(ctm.B) / width + Math.Abs(ctm.D) / height) / 2;
        bool[]? covered = null;
        foreach (var mark in marks)
        {
            // A negative inset grows the mark outwards by the padding.
            var grown = mark.Inset(-padX, -padY);
            var corners = new[]
            {
                RedactGeometry.Apply(inverse, grown.MinX, grown.MinY),
                RedactGeometry.Apply(inverse, grown.MaxX, grown.MinY),
                RedactGeometry.Apply(inverse, grown.MaxX, grown.MaxY),
                RedactGeometry.Apply(inverse, grown.MinX, grown.MaxY),
            };
            // The grown mark's corners are mapped back into unit image space. Their bounding box,
            // scaled to pixels, widened by one pixel on each side and clamped, limits the scan to
            // nearby pixels.
            var x0 = Math.Max(0, (int)Math.Floor(corners.Min(c => c.X) * width) - 1);
            var x1 = Math.Min(width - 1, (int)Math.Ceiling(corners.Max(c => c.X) * width) + 1);
            // Y is flipped because rows run top-down. For example, unit Y from 0.2 to 0.6 at
            // height 50 gives y0 = floor(0.4*50)-1 = 19 and y1 = ceil(0.8*50)+1 = 41.
            var y0 = Math.Max(0, (int)Math.Floor((1 - corners.Max(c => c.Y)) * height) - 1);
            var y1 = Math.Min(height - 1, (int)Math.Ceiling((1 - corners.Min(c => c.Y)) * height) + 1);
            for (var y = y0; y <= y1; y++)
            {
                // Image rows run top-down, unit space bottom-up.
                var v = 1 - (y + 0.5) / height;
                for (var x = x0; x <= x1; x++)
                {
                    // Each pixel centre is mapped forward and tested against the grown rectangle
                    // in page space. This keeps the test exact under rotation or skew, even though
                    // the scanned box is loose.
                    var point = RedactGeometry.Apply(ctm, (x + 0.5) / width, v);
                    if (!(point.X < grown.MinX) && !(point.X > grown.MaxX) &&
                        !(point.Y < grown.MinY) && !(point.Y > grown.MaxY))
                    {
                        // Allocated on the first hit, so an untouched image yields null. An image
                        // too large to map is only reported as touched; the pixel cap drops it.
                        if ((long)width * height > int.MaxValue) return [];
                        covered ??= new bool[width * height];
                        // The index is row-major, top row first, which matches the layout
                        // RawSamples, Decoded and DrawnMask use.
                        covered[y * width + x] = true;
                    }
                }
            }
        }

        return covered;
    }

    /// <summary>The image's own samples, unfiltered, with every bit of a covered pixel cleared.</summary>
    private PdfStream? RawSamples(PdfStream image, int width, int height, int colors, int bits,
        ContentMatrix ctm, IReadOnlyList<PdfRect> marks)
    {
        byte[] samples;
        try
        {
            // Any exception while unfiltering gives null, and the caller then uses pdfium instead.
            samples = StreamFilters.Decode(image, Resolve);
        }
        catch (Exception)
        {
            return null;
        }

        // The stride is bits per row rounded up to whole bytes. Width 10 with 3 components at 8
        // bits gives (240+7)/8 = 30 bytes, and width 10 at 1 bit gives (10+7)/8 = 2 bytes.
        var stride = ((long)width * colors * bits + 7) / 8;
        var total = stride * height;

        if (total > int.MaxValue)
        {
            return null;
        }

        // Short data is padded with zero bytes so that every row can be indexed.
        if (samples.Length < total)
        {
            Array.Resize(ref samples, (int)total);
        }

        // covered is non-null here. RedactImage only runs after Affected found a hit for the same
        // size and matrix, and the pixel cap keeps the image below the size at which Affected
        // returns an empty array.
        var covered = Affected(width, height, ctm, marks);
        for (var y = 0; y < height; y++)
        {
            var rowStart = y * stride;
            for (var x = 0; x < width; x++)
            {
                if (covered![y * width + x])
                {
                    // For example, with x=3, 3 components and 8 bits, first = 72 and count = 24,
                    // so bits 72 to 95 (bytes 9 to 11 of the row) are cleared.
                    var first = (long)x * colors * bits;
                    for (long count = (long)colors * bits, bit = first; bit < first + count; bit++)
                    {
                        // Bits are numbered from the most significant end, as PDF packs samples. A
                        // zero sample's look depends on the colour space and any /Decode.
                        samples[rowStart + bit / 8] &= (byte)~(128 >> (int)(bit % 8));
                    }
                }
            }
        }

        // Extra trailing data is cut to the exact rows-times-stride length.
        if (samples.Length > total)
        {
            Array.Resize(ref samples, (int)total);
        }

        // The colour key is kept here because the untouched samples still hold their original
        // values.
        var raw = Kept(image.Dictionary, true);
        // Kept copies no DecodeParms, so the new Flate stream carries no predictor.
        raw["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(raw, StreamFilters.Deflate(samples));
    }

    /// <summary>
    /// Only the listed keys move into a fresh image dictionary. Filter, DecodeParms, Length and any
    /// other entries are left behind for the caller to set.
    /// </summary>
    private PdfDictionary Kept(PdfDictionary original, bool keepColorKey)
    {
        var raw = new PdfDictionary { ["Type"] = new PdfName("XObject"), ["Subtype"] = new PdfName("Image") };
        foreach (var key in new[] { "Width", "Height", "ColorSpace", "BitsPerComponent", "Decode",
                     "ImageMask", "Mask", "SMask", "Matte", "Intent", "Interpolate", "OC", "StructParent" })
        {
            // A colour-key /Mask only describes the original samples.
            if (original[key] is { } value &&
                (key != "Mask" || Resolve(value) is not PdfArray || keepColorKey))
            {
                raw[key] = value;
            }
        }

        return raw;
    }

    /// <summary>components per pixel: 3 color, 1 gray, 4 CMYK, 0 unknown (pattern / indexed of unknown base).</summary>
    private int Components(PdfObject? space, PdfDictionary? resources, int depth)
    {
        // The depth limit stops named colour spaces that refer to one another from recursing
        // forever. Past it, the space counts as unknown.
        if (depth > 8)
        {
            return 0;
        }

        space = Resolve(space);
        if (space is PdfName name)
        {
            // A name that is not a standard space is looked up in the resources' ColorSpace
            // dictionary and resolved in turn.
            return name.Value switch
            {
                "DeviceGray" or "G" or "CalGray" => 1,
                "DeviceRGB" or "RGB" or "Lab" or "CalRGB" => 3,
                "DeviceCMYK" or "CMYK" => 4,
                "Pattern" => 0,
                _ => (Resolve(resources?["ColorSpace"]) as PdfDictionary)?[name.Value] is { } defined
                    ? Components(defined, resources, depth + 1)
                    : 0,
            };
        }

        if (space is PdfArray array && array.Count > 0)
        {
            switch (Resolve(array[0]) is PdfName head ? head.Value : null)
            {
                case "ICCBased":
                    // An ICC profile states its component count in N.
                    return array.Count > 1 && Resolve(array[1]) is PdfStream profile ?
                        Int(profile.Dictionary["N"]) : 0;
                // Indexed pixels hold one index and Separation pixels one tint, so each counts as
                // a single component.
                case "Indexed" or "Separation" or "I":
                    return 1;
                case "DeviceN":
                    // DeviceN has one component per colorant name in its second element.
                    return array.Count > 1 && Resolve(array[1]) is PdfArray names ? names.Count : 0;
                case "CalRGB" or "Lab" or "RGB" or "DeviceRGB":
                    return 3;
                case "CalGray" or "DeviceGray" or "G":
                    return 1;
                case "DeviceCMYK" or "CMYK":
                    return 4;
            }
        }

        // Anything else gives 0, which keeps the image off the raw route.
        return 0;
    }

    /// <summary>
    /// A one-page document whose page is exactly the image drawn over its whole width x height
    /// media box, so that pdfium can decode or render it on its own.
    /// </summary>
    private byte[] Probe(PdfStream? image, PdfReference? source, byte[]? inline, int width, int height,
        PdfDictionary? resources)
    {
        // The store is built over the open file, so a source reference can be used in the probe as
        // is. Otherwise the image stream is added as a new object.
        var store = new PdfUpdate(_context.File);
        // This slot is reserved for the Pages node, so the page's Parent can point to it before
        // the node is filled in by Set below.
        var placeholder = store.Add(PdfNull.Instance);
        var pageResources = new PdfDictionary();

        string draw;
        if (inline is not null)
        {
            // Inline colour spaces may be named resources; keep whatever the enclosing page offers.
            var colorSpace = resources?["ColorSpace"];
            if (colorSpace is not null)
            {
                pageResources["ColorSpace"] = colorSpace;
            }

            // Latin-1 maps bytes one-to-one, so the inline operation's binary data survives the
            // round trip into the content stream. The cm scales the unit square to width x height,
            // so one image pixel covers one page unit of the media box.
            draw = $"q {width} 0 0 {height} 0 0 cm\n{System.Text.Encoding.Latin1.GetString(inline)}\nQ";
        }
        else
        {
            pageResources["XObject"] = new PdfDictionary { ["Im"] = source ?? store.Add(image!) };
            draw = $"q {width} 0 0 {height} 0 0 cm /Im Do Q";
        }

        var pageObject = new PdfDictionary();
        pageObject["Type"] = new PdfName("Page");
        pageObject["Parent"] = placeholder;
        pageObject["MediaBox"] = new PdfArray([new PdfNumber(0), new PdfNumber(0), new PdfNumber(width),
            new PdfNumber(height)]);
        pageObject["Resources"] = pageResources;
        pageObject["Contents"] = store.Add(new PdfStream(new PdfDictionary(), System.Text.Encoding.Latin1.GetBytes(draw)));
        var page = store.Add(pageObject);
        store.Set(placeholder, new PdfDictionary { ["Type"] = new PdfName("Pages"), ["Kids"] =
            new PdfArray([page]), ["Count"] = new PdfNumber(1) });
        var catalog = store.Add(new PdfDictionary { ["Type"] = new PdfName("Catalog"), ["Pages"] = placeholder });
        // Objects are read back from the store by number, and the catalog becomes the trailer's
        // Root.
        return new PdfRewrite(number => store.Get(new PdfReference(number, 0)))
            .Write(new PdfDictionary { ["Root"] = catalog }, "1.7", null, null, true);
    }

    /// <summary>The image as pdfium decodes it, as 8-bit gray or RGB, with the covered pixels zeroed.</summary>
    private PdfStream? Decoded(PdfStream? image, byte[]? inline, int width, int height,
        ContentMatrix ctm, IReadOnlyList<PdfRect> marks, PdfDictionary? resources, PdfReference? source)
    {
        var probe = Probe(image, source, inline, width, height, resources);
        (byte[] Data, int Components, byte[]? Soft, int Width, int Height)? read;
        try
        {
            using var document = new PdfDocument(probe, null);
            read = document.WithPage<(byte[] Data, int Components, byte[]? Soft, int Width, int Height)?>(0, page =>
            {
                // The probe page holds only the image, so it is expected as the first page object.
                // Anything else is treated as a failure.
                if (FPDFPage_CountObjects(page.Handle) < 1)
                {
                    return null;
                }

                var imageObject = FPDFPage_GetObject(page.Handle, 0);
                if (FPDFPageObj_GetType(imageObject) != FPDF_PAGEOBJ_IMAGE)
                {
                    return null;
                }

                var bitmap = RedactionNative.ImageBitmap(imageObject);
                // A zero handle means pdfium produced no bitmap.
                if (bitmap == 0)
                {
                    return null;
                }

                try
                {
                    return Read(bitmap);
                }
                finally
                {
                    // The bitmap is released even when Read throws.
                    FPDFBitmap_Destroy(bitmap);
                }
            });
        }
        catch (PdfException)
        {
            return null;
        }

        if (read is not { Width: > 0, Height: > 0 } b)
        {
            return null;
        }

        // Coverage is recomputed at the bitmap's size, which may differ from the declared Width
        // and Height.
        var covered = Affected(b.Width, b.Height, ctm, marks);
        if (covered is not null)
        {
            for (var pixel = 0; pixel < covered.Length; pixel++)
            {
                if (!covered[pixel])
                {
                    continue;
                }

                for (var c = 0; c < b.Components; c++)
                {
                    // Zeroed components are black in both DeviceGray and DeviceRGB.
                    b.Data[pixel * b.Components + c] = 0;
                }

                if (b.Soft is not null)
                {
                    // A zero alpha also makes the covered pixel fully transparent in the new soft
                    // mask.
                    b.Soft[pixel] = 0;
                }
            }
        }

        // Kept is called with false so that a colour key, which only fits the original samples, is
        // not carried over.
        var raw = image is null
            ? new PdfDictionary { ["Type"] = new PdfName("XObject"), ["Subtype"] = new PdfName("Image") }
            : Kept(image.Dictionary, false);
        raw["Width"] = new PdfNumber(b.Width);
        raw["Height"] = new PdfNumber(b.Height);
        raw["ColorSpace"] = new PdfName(b.Components == 1 ? "DeviceGray" : "DeviceRGB");
        raw["BitsPerComponent"] = new PdfNumber(8);
        // Decode and ImageMask are removed because the data is now plain 8-bit samples.
        raw["Decode"] = null;
        raw["ImageMask"] = null;
        raw["Filter"] = new PdfName("FlateDecode");
        // Alpha becomes a new SMask only when the image has none of its own. An existing one is
        // redacted separately by RedactImage.
        if (b.Soft is not null && raw["SMask"] is null)
        {
            var mask = new PdfDictionary
            {
                ["Type"] = new PdfName("XObject"),
                ["Subtype"] = new PdfName("Image"),
                ["Width"] = new PdfNumber(b.Width),
                ["Height"] = new PdfNumber(b.Height),
                ["ColorSpace"] = new PdfName("DeviceGray"),
                ["BitsPerComponent"] = new PdfNumber(8),
                ["Filter"] = new PdfName("FlateDecode"),
            };
            raw["SMask"] = _context.Store.Add(new PdfStream(mask, StreamFilters.Deflate(b.Soft)));
        }

        return new PdfStream(raw, StreamFilters.Deflate(b.Data));
    }

    /// <summary>
    /// A pdfium bitmap as packed samples: one gray or three RGB bytes per pixel, plus the alpha
    /// channel of a BGRA bitmap.
    /// </summary>
    private static unsafe (byte[] Data, int Components, byte[]? Soft, int Width, int Height)? Read(nint bitmap)
    {
        var w = RedactionNative.BitmapWidth(bitmap);
        var h = RedactionNative.BitmapHeight(bitmap);
        var stride = RedactionNative.BitmapStride(bitmap);
        var format = RedactionNative.BitmapFormat(bitmap);
        var buffer = (byte*)RedactionNative.BitmapBuffer(bitmap);
        if (buffer == null || w <= 0 || h <= 0)
        {
            return null;
        }

        // Formats 1 to 4 are gray, BGR, BGRx and BGRA, and only gray keeps a single component.
        var colors = format == 1 ? 1 : 3;
        // Gray, BGR, BGRx, BGRA.
        var bpp = format switch { 1 => 1, 2 => 3, 3 or 4 => 4, _ => 0 };
        if (bpp == 0)
        {
            return null;
        }

        var data = new byte[(long)w * h * colors];
        // Only BGRA carries an alpha channel worth keeping.
        var soft = format == FPDFBitmap_BGRA ? new byte[(long)w * h] : null;
        for (var i = 0; i < h; i++)
        {
            var start = buffer + (long)i * stride;
            for (var j = 0; j < w; j++)
            {
                var pixel = start + j * bpp;
                var offset = ((long)i * w + j) * colors;
                if (colors == 1)
                {
                    data[offset] = pixel[0];
                }
                else
                {
                    // Byte order is reversed to RGB. For example, stored B=10, G=20, R=30 becomes
                    // 30, 20, 10.
                    data[offset] = pixel[2];
                    data[offset + 1] = pixel[1];
                    data[offset + 2] = pixel[0];
                }

                if (soft is not null)
                {
                    soft[(long)i * w + j] = pixel[3];
                }
            }
        }

        return (data, colors, soft, w, h);
    }

    /// <summary>
    /// An image mask rebuilt from pdfium's rendering of it: every pixel that renders dark, and
    /// every covered pixel, is painted; everything else is left unmasked.
    /// </summary>
    private unsafe PdfStream? DrawnMask(PdfStream? image, byte[]? inline, int width, int height,
        ContentMatrix ctm, IReadOnlyList<PdfRect> marks, PdfDictionary? resources, PdfReference? source)
    {
        var probe = Probe(image, source, inline, width, height, resources);
        bool[]? inked;
        try
        {
            using var document = new PdfDocument(probe, null);
            inked = document.WithPage<bool[]?>(0, page =>
            {
                const int Bgrx = 3;
                const int NoSmoothImage = 0x2000;
                // The page is rendered at one pixel per image sample, into a 4-byte BGRx bitmap.
                var bitmap = FPDFBitmap_CreateEx(width, height, Bgrx, null, 0);
                if (bitmap == 0)
                {
                    return null;
                }

                try
                {
                    // The bitmap is filled white first, so any pixel the mask leaves unpainted
                    // reads as light.
                    FPDFBitmap_FillRect(bitmap, 0, 0, width, height, uint.MaxValue);
                    // The flag turns off image smoothing so the rendered edges stay sharp.
                    FPDF_RenderPageBitmap(bitmap, page.Handle, 0, 0, width, height, 0, NoSmoothImage);
                    var buffer = (byte*)RedactionNative.BitmapBuffer(bitmap);
                    var stride = RedactionNative.BitmapStride(bitmap);
                    var dark = new bool[width * height];
                    for (var y = 0; y < height; y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var pixel = buffer + (long)y * stride + x * 4;
                            // A pixel is dark when B+G+R is below 384, a mean under 128. For
                            // example, (100,100,100) sums to 300 and is dark, while (200,150,100)
                            // sums to 450 and is light.
                            dark[y * width + x] = pixel[0] + pixel[1] + pixel[2] < 384;
                        }
                    }

                    return dark;
                }
                finally
                {
                    FPDFBitmap_Destroy(bitmap);
                }
            });
        }
        catch (PdfException)
        {
            return null;
        }

        if (inked is null)
        {
            return null;
        }

        var covered = Affected(width, height, ctm, marks);
        var rowBytes = (width + 7) / 8;
        // Rows are padded to whole bytes, and all bits start at 1, which leaves the pixel
        // unpainted under the default decode.
        var bits = new byte[rowBytes * height];
        Array.Fill(bits, (byte)255);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (inked[y * width + x] || covered is not null && covered[y * width + x])
                {
                    // A 0 bit paints in a stencil mask with no Decode, so covered pixels end up
                    // painted like inked ones.
                    bits[y * rowBytes + x / 8] &= (byte)~(128 >> x % 8);
                }
            }
        }

        var raw = image is null
            ? new PdfDictionary { ["Type"] = new PdfName("XObject"), ["Subtype"] = new PdfName("Image") }
            : Kept(image.Dictionary, false);
        raw["Width"] = new PdfNumber(width);
        raw["Height"] = new PdfNumber(height);
        raw["ImageMask"] = new PdfBoolean(true);
        raw["BitsPerComponent"] = new PdfNumber(1);
        raw["ColorSpace"] = null;
        // Decode is removed so that 0 keeps meaning painted, as the bits above were written.
        raw["Decode"] = null;
        raw["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(raw, StreamFilters.Deflate(bits));
    }

    private PdfObject? Resolve(PdfObject? value) => _context.Resolve(value);

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    private int Int(PdfObject? value) => (Resolve(value) as PdfNumber)?.Int ?? 0;
}
