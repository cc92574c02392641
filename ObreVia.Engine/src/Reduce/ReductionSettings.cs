namespace ObreVia.Engine.Reduce;

/// <summary>
/// How far the reducer goes, per picture and per quality level. Kept as data so the levels are
/// visible next to the numbers and a caller can build its own profile.
/// </summary>
/// <param name="Resolution">The resolution photographs are resampled to: 72, 150 or 300 dpi in the presets.</param>
/// <param name="DownsampleAbove">
/// How far above <see cref="Resolution"/> a photograph still counts as too large; 1.0 is no tolerance.
/// </param>
/// <param name="JpegQuality">The quality the baseline JPEGs are encoded with, 1 to 100.</param>
/// <param name="FullChroma">Keep the chroma at full resolution instead of subsampling it.</param>
/// <param name="JpegShare">
/// How much of the compressible weight is expected to end up in the JPEG baseline.
/// </param>
public sealed record ReductionSettings(
    int Resolution,
    double DownsampleAbove,
    int JpegQuality,
    bool FullChroma,
    double JpegShare)
{
    /// <summary>The settings a quality level implies.</summary>
    public static ReductionSettings For(ReductionLevel level)
        => level switch
        {
            ReductionLevel.HighQuality => new ReductionSettings(300, 1.5, 85, true, 0.5),
            ReductionLevel.Smallest => new ReductionSettings(72, 1.5, 50, false, 0.8),
            _ => new ReductionSettings(150, 1.5, 70, false, 0.6)
        };
}
