using System.Text;
using ObreVia.Engine.Pdfium;
using ObreVia.Engine.Text;
using static ObreVia.Engine.Pdfium.Native;

namespace ObreVia.Engine.Redaction;

/// <summary>Tear a page down and rebuild it from a picture, so nothing beneath can be recovered.</summary>
internal static class PageFlattener
{
    /// <summary>What we render from has to stay a render we can actually produce.</summary>
    private const int MaximumSide = 8000;

    /// <summary>
    /// Replace the page with its own picture, and give the words back so a layer can be read from
    /// them. Only the words that do not touch a mark: those are what the mark was there to hide.
    /// </summary>
    public static List<RecognizedWord> Flatten(PdfDocument document, int index,
        IReadOnlyList<PdfRect> marks, double resolution)
    {
        return document.WithPage(index, page =>
        {
            // The words are read while the page's own objects are still there; ReplaceWithPicture
            // removes and destroys every one of them.
            var words = WordsOutside(marks, page);
            ReplaceWithPicture(page, document.Handle, marks, resolution);

            // And take the text out of the result: writing black over a word still leaves the
            // word there, to whatever reads it.
            page.DiscardText();
            return words;
        }) ?? throw new PdfException(PdfError.OperationFailed, "The page could not be flattened.");
    }

    /// <summary>
    /// The words outside every mark, taken character by character rather than line by line:
    /// a line that lost a word in the middle of it would come back as two, and end up on two
    /// invisible layer lines where there was one.
    /// </summary>
    internal static unsafe List<RecognizedWord> WordsOutside(IReadOnlyList<PdfRect> marks, LoadedPage page)
    {
        var words = new List<RecognizedWord>();
        var text = page.Text;
        if (text == 0)
        {
            return words;
        }

        var count = FPDFText_CountChars(text);
        var current = new List<(int symbol, PdfPoint origin, PdfRect box, double angle, double size)>();

        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }

            var first = current[0];
            var last = current[^1];
            var dx = last.origin.X - first.origin.X;
            var dy = last.origin.Y - first.origin.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // A lone character, or a run whose last origin sits on its first, has no direction of
            // its own, so it comes from the first glyph's angle. An angle of 0 gives (1, 0).
            if (current.Count < 2 || length < 0.01)
            {
                dx = Math.Cos(-first.angle);
                dy = Math.Sin(-first.angle);
                length = 1;
            }

            var dir = new PdfPoint(dx / length, dy / length);
            // The normal is the direction turned a quarter-turn anticlockwise. With a direction of
            // (1, 0) it is (0, 1), and Across is simply Y.
            var normal = new PdfPoint(-dir.Y, dir.X);
            var points = current.SelectMany(entry => Corners(entry.box)).ToList();
            var low = points.Count > 0 ? points.Min(p => Across(p)) : Across(first.origin);
            var high = points.Count > 0 ? points.Max(p => Across(p)) : Across(first.origin);

            // The word's edges follow the ink, not the character origins: an origin stops where
            // the next character's starts, so reading to it is how a gap wider than the word's
            // own looseness ended up joining a peak's two digits together.
            var start = Corners(first.box).Min(p => Along(p));
            var end = Corners(last.box).Max(p => Along(p));

            var glyphs = string.Concat(current.Select(entry => char.ConvertFromUtf32(entry.symbol)));
            // The height is at least half the font size and at least 1. A run of dots with ink 0.8
            // high at size 12 gets 6.
            var height = Math.Max(Math.Max(high - low, first.size * .5), 1);
            // Both ends sit on the lowest ink line, so the word's baseline is the bottom of its
            // ink rather than its origins.
            words.Add(new RecognizedWord(glyphs, Point(start, low), Point(end, low), height));

            double Along(PdfPoint p) => dir.X * p.X + dir.Y * p.Y;
            double Across(PdfPoint p) => normal.X * p.X + normal.Y * p.Y;
            PdfPoint Point(double a, double n) => new(dir.X * a + normal.X * n, dir.Y * a + normal.Y * n);

            current.Clear();
        }

        for (var index = 0; index < count; index++)
        {
            var symbol = FPDFText_GetUnicode(text, index);
            // Values past U+10FFFF or in the surrogate range would make new Rune and
            // char.ConvertFromUtf32 throw, so they end the word instead.
            if (symbol is > 0x10FFFF or >= 0xD800 and <= 0xDFFF)
            {
                Flush();
                continue;
            }

            var code = (int)symbol;
            // Generated characters, control codes and white space all end the current word.
            if (FPDFText_IsGenerated(text, index) == 1 || code < 32 || Rune.IsWhiteSpace(new Rune(code)))
            {
                Flush();
                continue;
            }

            double left, right, bottom, top;
            if (FPDFText_GetCharBox(text, index, &left, &right, &bottom, &top) == 0)
            {
                Flush();
                continue;
            }

            var box = PdfRect.FromEdges(Math.Min(left, right), Math.Min(bottom, top),
                Math.Max(left, right), Math.Max(bottom, top));

            // What the font says about each glyph also covers whatever else the glyph draws, such
            // as accents that sit outside its own advance, so the word's own words are the ones
            // that decide the edges. Fall back to the box when the font has nothing closer.
            FS_RECTF loose;
            var ink = FPDFText_GetLooseCharBox(text, index, &loose) != 0
                ? PdfRect.FromEdges(Math.Min(loose.Left, loose.Right), Math.Min(loose.Bottom, loose.Top),
                    Math.Max(loose.Left, loose.Right), Math.Max(loose.Top, loose.Bottom))
                : box;
            // A box with neither width nor height gives way to the loose box.
            var shape = box.Width > 0 || box.Height > 0 ? box : ink;

            // And decide on whether it is drawn at all, by those same edges rather than by where
            // its origin is. A character drawn through a mark has its origin clear of it,
            // perfectly nice and in line; anything of it that shows is there to be read.
            var grown = shape.Inset(-.01, -.01);
            // Touching a mark's edge, within a hundredth of a unit, or having the origin inside a
            // mark drops the character. Dropping it also ends the word, so a word cut by a mark
            // comes back as two.
            if (marks.Any(mark => grown.MinX <= mark.MaxX && mark.MinX <= grown.MaxX &&
                                  grown.MinY <= mark.MaxY && mark.MinY <= grown.MaxY ||
                                  mark.Contains(shape.Origin)))
            {
                Flush();
                continue;
            }

            double ox, oy;
            var drawn = FPDFText_GetCharOrigin(text, index, &ox, &oy) != 0
                ? new PdfPoint(ox, oy)
                : new PdfPoint(ink.MinX, ink.MinY);

            var entry = (symbol: code, origin: drawn, box: ink,
                angle: (double)FPDFText_GetCharAngle(text, index), size: FPDFText_GetFontSize(text, index));
            if (current.Count > 0)
            {
                var last = current[^1];
                // Only the angles are compared: a difference of .01 or more starts a new word.
                var sameAngle = Math.Abs(last.angle - entry.angle) < .01;

                // Far apart means another word (or, once we put them back in reading order, one
                // down the page), whatever their angles do. The loose heights say whether the two
                // ran together or merely stood beside one another, which a gap being small is too
                // slack a way to tell.
                var tall = Math.Max(Math.Max(last.box.Height, ink.Height), 1);
                // Example: two glyphs 5 wide and 10 tall give a limit of max(10, 5) * 1.5 + 10 *
                // .5 = 20. Centres 6 apart stay in one word; centres 25 apart start another.
                var near = Math.Sqrt(Math.Pow(ink.MidX - last.box.MidX, 2) +
                                     Math.Pow(ink.MidY - last.box.MidY, 2)) <
                           Math.Max(Math.Max(last.box.Width, last.box.Height), ink.Width) * 1.5 + tall * .5;
                if (!sameAngle || !near)
                {
                    Flush();
                }
            }

            current.Add(entry);
        }

        // The last run has no separator after it.
        Flush();
        return words;
    }

    /// <summary>
    /// Draw the page as a picture and put that down in its place, having taken
    /// everything else off it.
    /// </summary>
    private static unsafe void ReplaceWithPicture(LoadedPage page, nint document, IReadOnlyList<PdfRect> marks,
        double resolution)
    {
        PdfException Failed() => new(PdfError.OperationFailed, "The page could not be flattened.");
        var crop = page.Geometry.Box;
        var rotation = FPDFPage_GetRotation(page.Handle);
        // Rotation is held at 0 while the page is drawn and rebuilt, so the bitmap lines up with
        // the unrotated crop box the image matrix uses. The finally puts it back even when a step
        // throws.
        FPDFPage_SetRotation(page.Handle, 0);
        try
        {
            var effective = resolution / 72.0;
            var longest = Math.Max(crop.Width, crop.Height) * effective;
            if (longest > MaximumSide)
            {
                // At 300 dpi a page 2000 units tall would be 8334 pixels. Scaling the resolution
                // by 8000 / 8333.3 keeps the longest side at 8000.
                effective *= MaximumSide / longest;
            }

            // At least one pixel each way, so a degenerate crop box still gives a bitmap.
            var width = Math.Max(1, (int)Math.Ceiling(crop.Width * effective));
            var height = Math.Max(1, (int)Math.Ceiling(crop.Height * effective));
            var bitmap = FPDFBitmap_CreateEx(width, height, 3, null, 0);
            if (bitmap == 0)
            {
                throw Failed();
            }

            try
            {
                // Filled white first, so whatever the page does not paint comes out white.
                FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bitmap, page.Handle, 0, 0, width, height, 0, 0);

                // Paint the marks themselves over the picture: from here on there are only black
                // pixels where they were, and nothing that could tell us what they covered.
                foreach (var mark in marks)
                {
                    var hole = mark.Intersection(crop);
                    if (hole.IsNull || hole.Width <= 0 || hole.Height <= 0)
                    {
                        continue;
                    }

                    var left = (int)Math.Floor((hole.MinX - crop.MinX) * effective);
                    // Bitmap rows count down from the crop box's top, so Y is measured from MaxY.
                    // Floor and Ceiling round outward, so partly covered pixels go black too.
                    var top = (int)Math.Floor((crop.MaxY - hole.MaxY) * effective);
                    var right = (int)Math.Ceiling((hole.MaxX - crop.MinX) * effective);
                    var bottom = (int)Math.Ceiling((crop.MaxY - hole.MinY) * effective);
                    FPDFBitmap_FillRect(bitmap, left, top, right - left, bottom - top, 0xFF000000);
                }

                while (FPDFPage_CountObjects(page.Handle) > 0)
                {
                    // Removal moves the rest down, so index 0 is always the next object. A removal
                    // that fails throws rather than looping forever.
                    var old = FPDFPage_GetObject(page.Handle, 0);
                    if (old == 0 || FPDFPage_RemoveObject(page.Handle, old) == 0)
                    {
                        throw Failed();
                    }

                    // Destroyed only once the page has let go of it.
                    FPDFPageObj_Destroy(old);
                }

                var image = FPDFPageObj_NewImageObj(document);
                if (image == 0)
                {
                    throw Failed();
                }

                nint one = page.Handle;
                // SetBitmap takes an array of pages; this is a one-element array holding this
                // page.
                if (FPDFImageObj_SetBitmap(&one, 1, image, bitmap) == 0)
                {
                    // Not yet inserted, so nothing else holds it.
                    FPDFPageObj_Destroy(image);
                    throw Failed();
                }

                // Maps the unit square onto the crop box, so the picture covers exactly the area
                // that was drawn.
                FPDFImageObj_SetMatrix(image, crop.Width, 0, 0, crop.Height, crop.MinX, crop.MinY);
                FPDFPage_InsertObject(page.Handle, image);
                // Without regenerating, the removals and the new image never reach the page's
                // content.
                if (FPDFPage_GenerateContent(page.Handle) == 0)
                {
                    throw Failed();
                }
            }
            finally
            {
                FPDFBitmap_Destroy(bitmap);
            }
        }
        finally
        {
            FPDFPage_SetRotation(page.Handle, rotation);
        }
    }

    internal static PdfPoint[] Corners(PdfRect r) =>
        [new(r.MinX, r.MinY), new(r.MaxX, r.MinY), new(r.MinX, r.MaxY), new(r.MaxX, r.MaxY)];
}
