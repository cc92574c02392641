/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF stream whose Length entry is maintained by the serializer.
/// </summary>
public sealed class PdfStream : PdfObject
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="dictionary">The PDF dictionary being inspected or updated.</param>
    /// <param name="data">The binary data being processed.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1019:Define accessors for attribute arguments", Justification = "The constructor arguments are exposed as read-only properties.")]
    public PdfStream(PdfDictionary dictionary, byte[] data)
    {
        // The dictionary is held by reference; serializing this stream overwrites its Length
        // entry.
        Dictionary = dictionary;
        // Data may be replaced later; Length is recomputed from it at write time, so it need not
        // be kept in sync by callers.
        Data = data;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public PdfDictionary Dictionary { get; }
    /// <summary>
    /// Gets or sets this value.
    /// </summary>
    public byte[] Data { get; set; }
}
