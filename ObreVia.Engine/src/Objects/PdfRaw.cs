/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// Pre-serialized PDF bytes copied verbatim.
/// </summary>
public sealed class PdfRaw : PdfObject
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="bytes">The binary data being processed.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "The constructor argument is exposed as a read-only property.")]
    public PdfRaw(byte[] bytes)
    {
        // The bytes are written out unchanged with no separators added, so they must already be
        // valid PDF syntax in context.
        Bytes = bytes;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public byte[] Bytes { get; }
}
