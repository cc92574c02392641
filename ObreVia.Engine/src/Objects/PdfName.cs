/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF name, held without its leading slash and with #xx escapes decoded.
/// </summary>
public sealed class PdfName : PdfObject
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="value">The name without the leading slash.</param>
    public PdfName(string value)
    {
        Value = value;
    }

    /// <summary>
    /// The trailer's catalog key.
    /// </summary>
    public static PdfName Root { get; } = new("Root");

    /// <summary>
    /// The trailer's document information key.
    /// </summary>
    public static PdfName Info { get; } = new("Info");

    /// <summary>
    /// The trailer's file identifier key.
    /// </summary>
    public static PdfName ID { get; } = new("ID");

    /// <summary>
    /// Gets the value.
    /// </summary>
    public string Value { get; }
}
