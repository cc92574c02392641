using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>The text picked on a page: its characters and the rectangle of each line they cover, in page space.</summary>
public sealed record TextSelection(int Page, CharRange Range, IReadOnlyList<PdfRect> Rects);
