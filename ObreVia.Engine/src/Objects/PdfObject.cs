/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// Base of every PDF value. Dictionaries and streams keep reference identity, so callers may use
/// them as keys of identity-based maps.
/// </summary>
public abstract class PdfObject
{
}
