using ObreVia.Engine;

namespace ObreVia.MarkupTools;

/// <summary>The colour, stroke width and text size one tool draws with.</summary>
public sealed record ToolStyle(Rgba Color, double LineWidth = 2, double FontSize = 14);
