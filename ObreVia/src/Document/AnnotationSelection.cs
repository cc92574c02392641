using ObreVia.Engine;

namespace ObreVia.Document;

/// <summary>The annotation picked on a page under the Select tool: what Delete, the colour swatches and the handles act on.</summary>
public sealed record AnnotationSelection(int Page, PageAnnotation Annotation);
