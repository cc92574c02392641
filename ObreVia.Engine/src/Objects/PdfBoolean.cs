/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF boolean: true or false.
/// </summary>
public sealed class PdfBoolean : PdfObject
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="value">The value to hold.</param>
    public PdfBoolean(bool value)
    {
        Value = value;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public bool Value { get; }
}
