/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF keyword such as obj, R, stream or unknown content-stream operator.
/// </summary>
public sealed class PdfKeyword : PdfObject
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="value">The value to write, calculate or compare.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "The constructor argument is exposed as a read-only property.")]
    public PdfKeyword(string value)
    {
        Value = value;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public string Value { get; }
}
