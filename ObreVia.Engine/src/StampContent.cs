/*
 * Init-only record grouping text lines with baselines, optional font bytes, vector art, and an
 * optional image with its rectangle.
 */
namespace ObreVia.Engine;

public sealed record StampContent
{
    /// <summary>
    /// Both lists default to empty, so of the reference-typed members only Font and Image can be
    /// null.
    /// </summary>
    public List<Line> Lines { get; init; } = [];
    public byte[]? Font { get; init; }
    public List<VectorPath> Art { get; init; } = [];
    public PixelBuffer? Image { get; init; }
    public PdfRect ImageRect { get; init; }

    public sealed record Line(string Text, PdfPoint Baseline);
}
