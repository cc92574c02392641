using System.Collections.Generic;

namespace ObreVia.Engine.Text;

/// <summary>
/// Placement evidence gathered for the target's text and carried through the edit.
/// </summary>
internal sealed record PlacedText
{
    /// <summary>
    /// Required, so every placement states its line count, while the per-character lists default to
    /// empty.
    /// </summary>
    public required int LineCount { get; init; }
    public required PdfRect Bounds { get; init; }
    /// <summary>True when the line is painted with a substituted font rather than the original one.</summary>
    public required bool SubstitutedFont { get; init; }
    /// <summary>Per character: width percentage, if known.</summary>
    public List<double?> Stretches { get; init; } = new();
    /// <summary>
    /// Null when no code is known; unlike LineCount and Bounds it is neither required nor
    /// defaulted.
    /// </summary>
    public ushort? SpaceCode { get; init; }
    /// <summary>Per character: origin and advance.</summary>
    public List<(PdfPoint Origin, double Advance)> Baselines { get; init; } = new();
}
