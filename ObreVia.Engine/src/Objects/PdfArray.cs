using System.Collections.Generic;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF array; its items stay mutable so writers can change them in place.
/// </summary>
public sealed class PdfArray : PdfObject
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="items">The items to copy into the array, or null for an empty array.</param>
    public PdfArray(IEnumerable<PdfObject>? items = null)
    {
        // The items are copied, so the array never shares a list with its source.
        Items = items is null ? new List<PdfObject>() : new List<PdfObject>(items);
    }

    /// <summary>
    /// Gets the items.
    /// </summary>
    public List<PdfObject> Items { get; }

    /// <summary>
    /// Gets the count value.
    /// </summary>
    public int Count => Items.Count;

    /// <summary>
    /// Gets the item at an index.
    /// </summary>
    /// <param name="index">The zero-based index of the item.</param>
    public PdfObject this[int index] => Items[index];
}
