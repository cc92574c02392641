using ObreVia.Engine.Fonts;

namespace ObreVia.Engine.Text;

/// <summary>
/// A run of lines on a page that read as one paragraph in one style, as found for the Edit-text tool.
/// Positions are in page space; character indices are pdfium's for the page.
/// </summary>
public sealed class TextBlock
{
    /// <summary>How the block's lines sit against each other.</summary>
    public enum TextAlignment
    {
        Left,
        Center,
        Right,
        Justified,
    }

    /// <summary>One line: its text, the origin of its first visible character, its width and its
    /// characters from <paramref name="Start"/> up to, not including, <paramref name="End"/>.</summary>
    public sealed record Line(string Text, PdfPoint Origin, double Width, int Start, int End);

    public int Page { get; init; }

    /// <summary>The block's place among the page's blocks, top to bottom.</summary>
    public int Id { get; init; }

    public List<Line> Lines { get; init; } = [];

    public PdfRect Bounds { get; init; }

    public double FontSize { get; init; }

    public string FontName { get; init; } = "";

    public FontLibrary.Style Style { get; init; }

    public Rgba Color { get; init; }

    /// <summary>The distance from one baseline to the next.</summary>
    public double LineSpacing { get; init; }

    public TextAlignment Alignment { get; init; }

    /// <summary>Why the block cannot be edited; null when it can.</summary>
    public TextEditProblem? Problem { get; init; }

    /// <summary>Where the lines after the first start; for a single line, where it starts.</summary>
    public double LeftEdge => Lines.Count > 1 ? Lines.Skip(1).Min(line => line.Origin.X)
        : Lines.Count == 1 ? Lines[0].Origin.X : Bounds.MinX;

    /// <summary>The block's text, one line of the page to a line.</summary>
    public string Text => string.Join("\n", Lines.Select(line => line.Text));
}
