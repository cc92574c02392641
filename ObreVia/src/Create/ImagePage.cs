using System.Buffers.Binary;
using SkiaSharp;
using ObreVia.Document;
using ObreVia.Engine;

namespace ObreVia.Create;

/// <summary>
/// An image to be put on a page of its own: either JPEG bytes or raw pixels, together with the size
/// of the page, which follows from the image's pixels and the resolution stored in the file.
/// </summary>
public sealed record ImagePage(byte[]? Jpeg, PixelBuffer? Pixels, PdfSize PageSize)
{
    public static readonly string[] Extensions =
    [
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".gif", ".bmp", ".webp", ".ico",
        ".avif", ".heic", ".heif",
    ];

    /// <summary>
    /// Extensions holds only lower-case entries, so the extension is lowered first; ".PNG" and
    /// ".png" both count as pictures.
    /// </summary>
    public static bool IsImage(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static ImagePage Load(string path) => Load(File.ReadAllBytes(path));

    /// <summary>
    /// A JPEG that needs no turning goes into the page as its own bytes, without being decoded.
    /// Everything else is decoded and turned upright: an opaque picture that is a JPEG, HEIF or AVIF,
    /// or that has more than six million pixels, is compressed as a JPEG; anything else keeps its
    /// pixels, alpha included, at most 10,000 pixels a side.
    /// </summary>
    public static ImagePage Load(byte[] data)
    {
        // SKCodec.Create gives null when no codec recognises the bytes, and that is reported as a
        // corrupt document.
        using var codec = SKCodec.Create(new SKMemoryStream(data))
            ?? throw new PdfException(PdfError.Damaged);
        var info = codec.Info;
        if (info.Width <= 0 || info.Height <= 0)
        {
            throw new PdfException(PdfError.Damaged);
        }

        // 5-8 lay the picture down turned 90 or 270 degrees, so its own width is the page's height.
        var quarterTurn = codec.EncodedOrigin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        // When the file states no resolution, 72 per inch is used, which makes one pixel one
        // point; FromEncoded uses 96 instead.
        var resolution = Resolution(data) ?? 72;
        // The page takes the upright size. A 4000x3000 picture stored with a quarter turn gets a
        // 3000-wide, 4000-high page.
        var pageSize = PageSizeFor(quarterTurn ? info.Height : info.Width, quarterTurn ? info.Width : info.Height, resolution);

        // A JPEG that is already upright goes in unchanged: no decode, nothing recompressed.
        var isJpeg = codec.EncodedFormat == SKEncodedImageFormat.Jpeg;
        if (isJpeg && codec.EncodedOrigin == SKEncodedOrigin.TopLeft)
        {
            // The page holds this same array, so whatever changes the caller's bytes later changes
            // the page too.
            return new ImagePage(data, null, pageSize);
        }

        using var bitmap = Decode(codec)
            ?? throw new PdfException(PdfError.Damaged);
        // Upright always returns a new bitmap, even for TopLeft, so both usings dispose objects of
        // their own.
        using var upright = Upright(bitmap, codec.EncodedOrigin);

        // An opaque alpha type skips the scan, and a picture with an alpha channel that is fully
        // opaque counts as opaque.
        var hasAlpha = info.AlphaType != SKAlphaType.Opaque && HasTransparency(upright);
        // JPEG has no alpha channel, so transparency always keeps pixels. The long product avoids
        // int overflow; 3000x2000 is exactly six million and still keeps pixels.
        if (!hasAlpha && (isJpeg || codec.EncodedFormat is SKEncodedImageFormat.Heif or SKEncodedImageFormat.Avif
            || (long)upright.Width * upright.Height > 6_000_000))
        {
            return new ImagePage(JpegData(upright), null, pageSize);
        }

        return new ImagePage(null, PixelsOf(upright, 10_000), pageSize);
    }

    /// <summary>
    /// A page for an already encoded picture, kept as pixels: a file that says nothing about its
    /// resolution is taken as 96 per inch.
    /// </summary>
    public static ImagePage FromEncoded(byte[] data)
    {
        using var bitmap = SKBitmap.Decode(data)
            ?? throw new PdfException(PdfError.Damaged);
        var pixels = PixelsOf(bitmap, 10_000);
        return new ImagePage(null, pixels, PageSizeFor(bitmap.Width, bitmap.Height, Resolution(data) ?? 96));
    }

    /// <summary>
    /// The page size for a picture at its resolution: a density of 50 or more per inch is trusted,
    /// a lower one is not, and the picture is then taken as 72 per inch. A page larger than A3 in
    /// either orientation is scaled down to fit the standard paper size; no side is below 36 points.
    /// </summary>
    public static PdfSize PageSizeFor(int pixelWidth, int pixelHeight, double dpi)
    {
        // For example, 3000x2000 pixels at 300 per inch is 720x480 points, and at 30 per inch it
        // is taken as 72, giving 3000x2000 points.
        var trusted = dpi >= 50 ? dpi : 72;
        var width = pixelWidth * 72 / trusted;
        var height = pixelHeight * 72 / trusted;

        // A3 in points, portrait.
        var sheet = new PdfSize(842, 1191);
        var landscape = width > height;
        // A landscape page is checked against the sheet turned on its side, so 1191x842 still
        // fits.
        if (landscape ? width > sheet.Height || height > sheet.Width : width > sheet.Width || height > sheet.Height)
        {
            var smaller = PaperSize.Standard;
            var bounds = landscape ? new PdfSize(smaller.Height, smaller.Width) : smaller;
            // The smaller ratio keeps the proportions. A 6000x4000 page is scaled by whichever of
            // bounds.Width/6000 and bounds.Height/4000 is less.
            var scale = Math.Min(bounds.Width / width, bounds.Height / height);
            width *= scale;
            height *= scale;
        }

        // A side raised to 36 no longer keeps the picture's proportions.
        return new PdfSize(Math.Max(width, 36), Math.Max(height, 36));
    }

    /// <summary>
    /// The picture's own resolution in the file, in dots per inch: PNG keeps one as a pHYs chunk
    /// in metres, JPEG as the JFIF densities. Nothing for a JFIF without a unit, or a file whose
    /// headers say nothing about one.
    /// </summary>
    internal static double? Resolution(byte[] data)
    {
        try
        {
            // The 8-byte signature plus the 25-byte IHDR chunk make 33 bytes.
            if (data.Length > 33 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            {
                var offset = 8;
                // Each chunk spends 12 bytes besides its data: a 4-byte length, a 4-byte type and
                // a 4-byte CRC.
                while (offset + 12 <= data.Length)
                {
                    var length = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
                    if (length < 0)
                    {
                        break;
                    }

                    var chunk = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                    // The unit byte follows the two 4-byte densities, and 1 means per metre. Only
                    // the horizontal density is used.
                    if (chunk == "pHYs" && length >= 9 && data[offset + 16] == 1)
                    {
                        // For example, 11811 pixels a metre times 0.0254 is about 300 per inch.
                        return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 8)) * 0.0254;
                    }

                    // The PNG standard puts pHYs before the image data, so the search stops at the
                    // first IDAT.
                    if (chunk == "IDAT")
                    {
                        break;
                    }

                    offset += 12 + length;
                }
            }
            else if (data.Length > 18 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF && data[3] == 0xE0
                && System.Text.Encoding.ASCII.GetString(data, 6, 4) == "JFIF")
            {
                // In the JFIF APP0 segment the unit byte sits at 13 and the horizontal density at
                // 14-15; 0 means an aspect ratio only.
                var unit = data[13];
                var density = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(14));
                if (density > 0 && unit == 1)
                {
                    return density;
                }

                if (density > 0 && unit == 2)
                {
                    // Unit 2 is per centimetre, so for example 118 per cm gives 299.72 per inch.
                    return density * 2.54;
                }
            }
        }
        catch
        {
            // An unreadable header is the same for whatever depends on it as one that says nothing.
        }

        return null;
    }

    /// <summary>
    /// The picture at one byte a channel, BGRA: opaque when the file has no alpha, unpremultiplied
    /// otherwise. Nothing when the codec fails; an incomplete file keeps what was read.
    /// </summary>
    private static SKBitmap Decode(SKCodec codec)
    {
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888,
            codec.Info.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Unpremul);

        var pixels = new SKBitmap(info);
        var result = codec.GetPixels(info, pixels.GetPixels());
        // IncompleteInput keeps the rows decoded so far, and the rest of the bitmap stays as
        // allocated.
        if (result is SKCodecResult.Success or SKCodecResult.IncompleteInput)
        {
            return pixels;
        }

        pixels.Dispose();
        return null;
    }

    /// <summary>
    /// A copy of the picture turned upright by the orientation stored in the file.
    /// </summary>
    private static SKBitmap Upright(SKBitmap image, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft)
        {
            return image.Copy();
        }

        var quarterTurn = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        var width = quarterTurn ? image.Height : image.Width;
        var height = quarterTurn ? image.Width : image.Height;
        var turned = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888,
            image.AlphaType == SKAlphaType.Opaque ? SKAlphaType.Opaque : SKAlphaType.Premul));
        using var canvas = new SKCanvas(turned);
        // Each matrix puts a stored pixel at its upright place. TopRight mirrors across, so x
        // becomes width - x, and the Left/Right orientations swap the axes.
        canvas.SetMatrix(origin switch
        {
            SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
            SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
            SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightTop => new SKMatrix(0, -1, width, 1, 0, 0, 0, 0, 1),
            SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, width, -1, 0, height, 0, 0, 1),
            SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, height, 0, 0, 1),
            _ => SKMatrix.Identity,
        });
        canvas.DrawBitmap(image, 0, 0);
        return turned;
    }

    private static bool HasTransparency(SKBitmap bitmap)
    {
        if (bitmap.AlphaType == SKAlphaType.Opaque)
        {
            return false;
        }

        var pixels = bitmap.GetPixelSpan();
        // Alpha is the fourth byte of each BGRA pixel, and the scan stops at the first pixel below
        // 255.
        for (var index = 3; index < pixels.Length; index += 4)
        {
            if (pixels[index] < 255)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The picture encoded as a JPEG at quality 90.
    /// </summary>
    private static byte[] JpegData(SKBitmap image)
    {
        using var encoded = SKImage.FromBitmap(image).Encode(SKEncodedImageFormat.Jpeg, 90);
        return encoded.ToArray();
    }

    /// <summary>
    /// The picture's pixels as unpremultiplied BGRA. An image of more than <paramref name="maxSide"/>
    /// pixels a side is scaled down first, keeping its proportions.
    /// </summary>
    public static unsafe PixelBuffer PixelsOf(SKBitmap image, int maxSide)
    {
        var width = image.Width;
        var height = image.Height;
        if (Math.Max(width, height) > maxSide)
        {
            // For example, 20000x5000 with a maximum of 10,000 gives a scale of 0.5, so the result
            // is 10000x2500.
            var scale = (double)maxSide / Math.Max(width, height);
            // A very thin picture would round to 0 pixels; at least 1 is kept.
            width = Math.Max(1, (int)Math.Round(width * scale));
            height = Math.Max(1, (int)Math.Round(height * scale));
        }

        var buffer = new PixelBuffer(width, height);
        var format = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // buffer.Data stays pinned while Skia writes through the pointer, so the pixmap must not
        // outlive this block.
        fixed (byte* pointer = buffer.Data)
        {
            using var destination = new SKPixmap(format, (nint)pointer, buffer.Stride);
            if (width == image.Width && height == image.Height)
            {
                // Reading into the Unpremul pixmap converts premultiplied pixels from Upright.
                image.PeekPixels().ReadPixels(destination);
            }
            else
            {
                image.PeekPixels().ScalePixels(destination, new SKSamplingOptions(SKCubicResampler.Mitchell));
            }
        }

        return buffer;
    }

    /// <summary>
    /// The encoded picture decoded and turned upright the way <see cref="Load(byte[])"/> does it,
    /// as pixels; nothing when it cannot be read.
    /// </summary>
    public static PixelBuffer PixelsOf(byte[] encoded, int maxSide)
    {
        try
        {
            // Unlike Load, this never keeps JPEG bytes; every format is decoded.
            using var codec = SKCodec.Create(new SKMemoryStream(encoded));
            if (codec == null)
            {
                return null;
            }

            using var bitmap = Decode(codec);
            if (bitmap == null)
            {
                return null;
            }

            using var upright = Upright(bitmap, codec.EncodedOrigin);
            return PixelsOf(upright, maxSide);
        }
        catch
        {
            // A codec that throws on a file is the same as one that cannot open it: nothing.
            return null;
        }
    }
}
