namespace ObreVia.Engine.Objects;

/// <summary>A keyword the content interpreter consumes, such as q, Q or cm.</summary>
public sealed class PdfKeyword(string value) : PdfObject
{
    public string Value { get; } = value;
}

/// <summary>
/// A dictionary of named objects, preserving insertion order. Setting a key
/// to null removes it.
/// </summary>
public sealed class PdfDictionary : PdfObject
{
    /// <summary>
    /// Entries stay in insertion order, so output follows the source order. Lookups are linear
    /// scans.
    /// </summary>
    private readonly List<KeyValuePair<string, PdfObject>> _entries = [];

    public IReadOnlyList<KeyValuePair<string, PdfObject>> Entries => _entries;
    public int Count => _entries.Count;

    public PdfObject? this[string key]
    {
        get
        {
            foreach (var pair in _entries)
            {
                // The setter never stores a key twice, so the first match is the only one.
                if (pair.Key == key)
                {
                    return pair.Value;
                }
            }
            return null;
        }
        set
        {
            var index = _entries.FindIndex(entry => entry.Key == key);
            // Assigning null removes the key; PdfNull is stored like any other value.
            if (value is null)
            {
                if (index >= 0)
                {
                    _entries.RemoveAt(index);
                }
                return;
            }
            // Replacing a value keeps the key's original position.
            if (index >= 0)
            {
                _entries[index] = new KeyValuePair<string, PdfObject>(key, value);
            }
            else
            {
                _entries.Add(new KeyValuePair<string, PdfObject>(key, value));
            }
        }
    }

    public bool ContainsKey(string key) => _entries.Exists(entry => entry.Key == key);

    /// <summary>
    /// A shallow copy: the new dictionary holds the same value objects, so changing one nested
    /// value shows through both.
    /// </summary>
    public PdfDictionary Copy()
    {
        var copy = new PdfDictionary();
        foreach (var (key, value) in _entries)
        {
            copy[key] = value;
        }
        return copy;
    }
}

/// <summary>
/// A stream object: its dictionary and its data.
/// </summary>
public sealed class PdfStream(PdfDictionary dictionary, byte[] data) : PdfObject
{
    public PdfDictionary Dictionary { get; } = dictionary;

    public byte[] Data { get; set; } = data;
}

/// <summary>
/// An indirect object reference "n g R", equal to another when
/// <see cref="Number"/> and <see cref="Generation"/> match.
/// </summary>
public sealed class PdfReference(int number, int generation) : PdfObject, IEquatable<PdfReference>
{
    public int Number { get; } = number;
    public int Generation { get; } = generation;

    /// <summary>
    /// Equality by number and generation lets references serve as dictionary and set keys.
    /// </summary>
    public bool Equals(PdfReference? other) => other is not null && other.Number == Number && other.Generation == Generation;
    public override bool Equals(object? obj) => Equals(obj as PdfReference);
    public override int GetHashCode() => HashCode.Combine(Number, Generation);
}

/// <summary>
/// Bytes that are written to the output exactly as they are.
/// </summary>
public sealed class PdfRaw(byte[] bytes) : PdfObject
{
    public byte[] Bytes { get; } = bytes;
}
