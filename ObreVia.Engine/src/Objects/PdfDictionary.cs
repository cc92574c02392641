using System.Collections.Generic;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// Ordered PDF dictionary.
/// </summary>
public sealed class PdfDictionary : PdfObject
{
    /// <summary>
    /// Gets the value.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, PdfObject>> Entries => _entries;

    /// <summary>
    /// Gets the count value.
    /// </summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Gets or sets this value.
    /// </summary>
    /// <param name="key">The name or identifier for the operation.</param>
    public PdfObject? this[string key]
    {
        // Lookup is a linear scan over the insertion-ordered list, so cost grows with entry count;
        // a missing key returns null rather than throwing.
        get
        {
            foreach (var entry in _entries)
            {
                if (entry.Key == key) return entry.Value;
            }

            return null;
        }
        set
        {
            // Assigning an existing key replaces it in place, which keeps its original position so
            // serialized key order stays stable.
            int index = _entries.FindIndex(entry => entry.Key == key);
            // Assigning null removes the key; a dictionary therefore never holds a null value.
            if (value is null)
            {
                if (index >= 0) _entries.RemoveAt(index);
                return;
            }

            if (index >= 0) _entries[index] = new KeyValuePair<string, PdfObject>(key, value);
            else _entries.Add(new KeyValuePair<string, PdfObject>(key, value));
        }
    }

    /// <summary>
    /// Executes the contains key operation.
    /// </summary>
    /// <param name="key">The name or identifier for the operation.</param>
    public bool ContainsKey(string key)
    {
        return _entries.Exists(entry => entry.Key == key);
    }

    /// <summary>
    /// Executes the copy operation.
    /// </summary>
    public PdfDictionary Copy()
    {
        // Shallow copy: entries are re-added in order, but the value objects themselves are shared
        // with the source dictionary.
        var copy = new PdfDictionary();
        foreach (var entry in _entries) copy[entry.Key] = entry.Value;
        return copy;
    }

    /// <summary>
    /// A list rather than a hash map is what preserves insertion order for output.
    /// </summary>
    private readonly List<KeyValuePair<string, PdfObject>> _entries = new();
}
