namespace ObreVia.Engine;

/// <summary>One entry of the document's table of contents.</summary>
public sealed record OutlineItem(string Title, int? Page, IReadOnlyList<OutlineItem> Children);
