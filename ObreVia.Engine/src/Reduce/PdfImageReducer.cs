/*
 * Declares the JPEG decode and encode hooks and three reduction levels for image reduction.
 */
namespace ObreVia.Engine.Reduce;

public interface IPictureCodec
{
    RasterImage DecodeJpeg(byte[] jpeg, int components);

    byte[] EncodeJpeg(RasterImage image, int quality, bool fullChroma);
}

public enum ReductionLevel
{
    HighQuality = 0,
    Balanced = 1,
    Smallest = 2
}
