namespace ObreVia.Engine.Reduce;

/// <summary>Outcome of a reduce pass.</summary>
public sealed class ReduceResult
{
    /// <summary>The bytes to keep: the reduced document when <see cref="IsSmaller"/>, otherwise the original, untouched.</summary>
    public required byte[] Data { get; init; }
    public required long OriginalSize { get; init; }
    public required long ReducedSize { get; init; }
    /// <summary>True when the reduced document came out smaller and <see cref="Data"/> is it.</summary>
    public required bool IsSmaller { get; init; }
    /// <summary>
    /// Measured from Data rather than ReducedSize, so it is zero when the original is kept: with an
    /// original of 1000 bytes and a reduced result of 1200, Saved is 0, not -200.
    /// </summary>
    public long Saved => OriginalSize - Data.Length;

    /// <summary>The source carried a signature.</summary>
    public bool WasSigned { get; init; }

    public int ObjectsRemoved { get; init; }
    public int ImagesScaled { get; init; }
    public int ImagesRecompressed { get; init; }
    public int FontsSubset { get; init; }
    public int StreamsRecompressed { get; init; }
}
