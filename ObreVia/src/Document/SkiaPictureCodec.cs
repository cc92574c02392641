using ObreVia.Engine;
using ObreVia.Engine.Reduce;
using SkiaSharp;

namespace ObreVia.Document;

/// Encodes baked-down pictures (<see cref="IPictureCodec"/>) for the
/// Reduce tool with the Skia JPEG encoder. Three-component samples are
/// widened to opaque RGBA; everything else is written as grey.
public sealed class SkiaPictureCodec : IPictureCodec
{
    public static SkiaPictureCodec Shared { get; } = new();

    /// Decodes a JPEG into <paramref name="components"/> samples a pixel: RGB for 3, grey
    /// (the red channel, which a grey JPEG repeats in all three) for 1. Null when Skia cannot
    /// read the data.
    public RasterImage? DecodeJpeg(byte[] jpeg, int components)
    {
        var bounds = SKBitmap.DecodeBounds(jpeg);
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return null;
        using var bitmap = SKBitmap.Decode(jpeg, new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        if (bitmap is null)
            return null;
        var rgba = bitmap.Bytes;
        var samples = new byte[bitmap.Width * bitmap.Height * components];
        for (int i = 0, j = 0; j < samples.Length; i += 4, j += components)
        {
            samples[j] = rgba[i];
            if (components == 3)
            {
                samples[j + 1] = rgba[i + 1];
                samples[j + 2] = rgba[i + 2];
            }
        }
        return new RasterImage(bitmap.Width, bitmap.Height, components, samples);
    }

    public unsafe byte[]? EncodeJpeg(RasterImage image, int quality, bool fullChroma)
    {
        var pixels = image.Samples;
        var colorType = SKColorType.Gray8;
        // Grey rows are one byte per pixel; any component count but 3 is read that way.
        var rowBytes = image.Width;
        if (image.Components == 3)
        {
            // Three bytes widen to four with alpha 255: a 2×2 picture goes from 12 samples to 16
            // bytes.
            pixels = new byte[image.Width * image.Height * 4];
            for (int i = 0, j = 0; i < pixels.Length; i += 4, j += 3)
            {
                pixels[i] = image.Samples[j];
                pixels[i + 1] = image.Samples[j + 1];
                pixels[i + 2] = image.Samples[j + 2];
                pixels[i + 3] = 255;
            }
            colorType = SKColorType.Rgba8888;
            rowBytes = image.Width * 4;
        }
        var info = new SKImageInfo(image.Width, image.Height, colorType, SKAlphaType.Opaque);
        var options = new SKJpegEncoderOptions(
            quality,
            fullChroma ? SKJpegEncoderDownsample.Downsample444 : SKJpegEncoderDownsample.Downsample420,
            SKJpegEncoderAlphaOption.Ignore);
        // Pinned so the pixmap's raw pointer stays valid until encoding ends.
        fixed (byte* ptr = pixels)
        {
            using var pixmap = new SKPixmap(info, (nint)ptr, rowBytes);
            using var data = pixmap.Encode(options);
            // Null when the encoder fails.
            return data?.ToArray();
        }
    }
}
