namespace ObreVia.Engine.Redaction;

/// <summary>
/// One area to redact. <paramref name="Page"/> is zero-based; <paramref name="Rect"/> is in PDF points with the
/// y axis going up. Nothing beneath it survives the session.
/// </summary>
public sealed record RedactionArea(int Page, PdfRect Rect);
