namespace ObreVia.Engine.Compare;

/// <summary>One hand-drawn area on a source-document page.</summary>
public readonly record struct PageArea(int Page, PdfRect Rect);
