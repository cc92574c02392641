using System.Runtime.InteropServices;
using ObreVia.Engine;

namespace ObreVia.Sign;

/// <summary>Turns drawn strokes into vector art, and tidies up scanned signatures.</summary>
public static class SignatureArt
{
    /// <summary>The art for these strokes, their points in points (y increasing downwards).</summary>
    public static VectorArt FromStrokes(IEnumerable<List<PdfPoint>> strokes, double lineWidth)
    {
        // Strokes with fewer than two points cannot make a line and are dropped.
        var list = strokes.Where(s => s.Count >= 2).ToList();

        // The bounds grow by the line width on every side, so the thick edges of strokes are not
        // clipped.
        PdfRect box = PdfRect
            .Bounds(list.SelectMany(s => s))
            .Inset(-lineWidth, -lineWidth);

        if (box.IsNull)
            return new(PdfSize.Zero, []);

        List<VectorPath> paths = list
            .Select(stroke =>
            {
                var moved = new List<PdfPoint>();
                // Points are moved so that the box's corner becomes the origin; the art then spans
                // from 0 to box.Size.
                moved.AddRange(stroke.Select(p => new PdfPoint(p.X - box.MinX, p.Y - box.MinY)));

                return VectorPath.Smooth(moved) with { LineWidth = lineWidth };
            })
            .ToList();

        return new(box.Size, paths);
    }

    /// <summary>The art of some text set in a font it was built with, the text standing on a
    /// baseline: its letters given heights above it, of a size to sign with.</summary>
    public static VectorArt FromText(string text, string fontName, double size = 64)
    {
        // The baseline sits at y = size, which leaves room for letters of full size above it,
        // since y increases downwards.
        VectorPath letters = MarkupTools.TextStamp.Outline(text, size, new(0, size), fontName);

        // A margin of 2 points keeps the outline's edges inside the art.
        PdfRect box = letters.Bounds.Inset(-2, -2);

        if (box.IsNull)
            return new(PdfSize.Zero, []);

        return new(box.Size, [letters.Mapped(p => new(p.X - box.MinX, p.Y - box.MinY))]);
    }

    /// <summary>The cleaned-up appearance of a scanned signature: coloured with the ink, its
    /// paper made transparent, and cut down to the signature with a small margin around it.</summary>
    public static unsafe byte[]? Clean(byte[] imageFile, Rgba ink)
    {
        PixelBuffer? pixels = Create.ImagePage.PixelsOf(imageFile, 1600);

        if (pixels is null)
            return null;

        int width = pixels.Width;
        int height = pixels.Height;
        int stride = pixels.Stride;
        byte[] data = pixels.Data;

        (uint inkRed, uint inkGreen, uint inkBlue, _) = ink.Bytes;

        int left = width, right = -1, top = height, bottom = -1;

        for (int y = 0; y < height; ++y)
        {
            for (int x = 0; x < width; ++x)
            {
                int i = y * stride + x * 4;

                // What was paper becomes nothing, what was ink becomes the chosen colour.
                double alpha = data[i + 3] / 255.0;
                // This is the luminance, weighted 0.299/0.587/0.114 over the B, G, R bytes, with
                // transparent pixels counted as white paper. A value of 1 is paper and 0 is black
                // ink.
                double brightness = alpha *
                    (0.299 * data[i + 2] + 0.587 * data[i + 1] + 0.114 * data[i]) / 255.0 +
                    (1 - alpha);

                const double paperLevel = 0.72;
                const double inkLevel = 0.30;

                // Brightness maps linearly to opacity: 0.30 or darker becomes fully opaque, 0.72
                // or lighter becomes transparent, and 0.51 gives an alpha of about 127.
                byte a = (byte)(Math.Clamp((paperLevel - brightness) / (paperLevel - inkLevel), 0, 1) * 255);

                data[i + 0] = (byte)inkBlue;
                data[i + 1] = (byte)inkGreen;
                data[i + 2] = (byte)inkRed;
                data[i + 3] = a;

                // Only pixels above an alpha of 30 widen the crop box, so faint specks do not
                // stretch it.
                if (a > 30)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        // A scan in which nothing counts as ink gives null.
        if (right < left || bottom < top)
            return null;

        int pad = 6;
        int x0 = Math.Max(left - pad, 0);
        int y0 = Math.Max(top - pad, 0);
        // The crop is padded by 6 pixels on each side and clamped to the image. The width is right
        // − left + 12, so the last ink column falls 5 pixels in from the right edge.
        int cropWidth = Math.Min(right - left + 2 * pad, width - x0);
        int cropHeight = Math.Min(bottom - top + 2 * pad, height - y0);

        using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(cropWidth, cropHeight, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul));

        byte* target = (byte*)bitmap.GetPixels();

        for (int row = 0; row < cropHeight; ++row)
            Marshal.Copy(data, (y0 + row) * stride + x0 * 4, (nint)(target + row * bitmap.RowBytes), cropWidth * 4);

        using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);

        return encoded.ToArray();
    }

    /// <summary>The handwriting fonts offered: those of this list that are installed on this machine.</summary>
    public static readonly string[] Fonts =
    new[]
    {
        "Dancing Script",
        "Caveat",
        "Great Vibes",
        "Satisfy",
        "Kalam",
        "Patrick Hand",
        "Homemade Apple",
        "Pacifico",
        "Comic Neue",
        "TeX Gyre Chorus",
        "URW Chancery L",
        "Z003",
        "Purisa",
    }
    .Where(name => SkiaSharp.SKFontManager.Default.GetFontFamilies().Contains(name, StringComparer.OrdinalIgnoreCase))
    .ToArray();
}
