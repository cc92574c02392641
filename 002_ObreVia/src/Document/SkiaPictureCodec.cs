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
