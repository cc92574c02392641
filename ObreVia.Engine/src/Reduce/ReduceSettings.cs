/*
 * Maps each reduce preset to a fixed set of tunables for a reduction pass.
 */
using System;

namespace ObreVia.Engine.Reduce;

/// <summary>How aggressively a document is reduced.</summary>
public enum ReducePreset
{
    HighQuality,
    Standard,
    Smallest,
}

/// <summary>Tunables for a reduction pass.</summary>
public sealed record ReduceSettings(
    int Resolution,
    double Threshold,
    int Quality,
    bool RecompressJpegs,
    bool PhotosToJpeg,
    bool DropPrivateData)
{
    /// <summary>
    /// Standard and any undefined enum value take the default arm, giving resolution 150 and
    /// quality 75. Every preset uses threshold 1.5, and only HighQuality turns off JPEG
    /// recompression, photo conversion and dropping private data.
    /// </summary>
    public static ReduceSettings For(ReducePreset preset) => preset switch
    {
        ReducePreset.HighQuality => new(Resolution: 220, Threshold: 1.5, Quality: 85,
            RecompressJpegs: false, PhotosToJpeg: false, DropPrivateData: false),
        ReducePreset.Smallest => new(Resolution: 100, Threshold: 1.5, Quality: 55,
            RecompressJpegs: true, PhotosToJpeg: true, DropPrivateData: true),
        _ => new(Resolution: 150, Threshold: 1.5, Quality: 75,
            RecompressJpegs: true, PhotosToJpeg: true, DropPrivateData: true),
    };
}

/// <summary>Progress of a reduce in whole images.</summary>
public sealed record ReduceProgress(int Done, int Total);
