/*
 * Holds one content-stream value as a kind tag plus either a number or an object, so a single
 * struct covers every kind. Values are built through the static factories, and each typed accessor
 * gives null unless Type matches, so callers test a kind by reading its accessor.
 */
namespace ObreVia.Engine.Text;

/// <summary>
/// A value in a content stream, as an operator is given it.
/// </summary>
public readonly struct Operand
{
    public enum Kind : byte { Number, Name, String, Array, Dictionary, Boolean, Null }

    public static readonly Operand Null = new(Kind.Null, 0, null);

    /// <summary>
    /// Numbers, and booleans stored as 1 or 0; the other kinds leave it 0.
    /// </summary>
    private readonly double _value;
    /// <summary>
    /// Name string, string bytes, item array or entry dictionary, cast back by the accessor that
    /// matches Type.
    /// </summary>
    private readonly object? _payload;

    public static Operand OfNumber(double value) => new(Kind.Number, value, null);

    public static Operand OfName(string name) => new(Kind.Name, 0, name);

    public static Operand OfString(byte[] bytes) => new(Kind.String, 0, bytes);

    public static Operand OfArray(Operand[] items) => new(Kind.Array, 0, items);

    public static Operand OfDictionary(Dictionary<string, Operand> entries) => new(Kind.Dictionary, 0, entries);

    public static Operand OfBoolean(bool value) => new(Kind.Boolean, value ? 1 : 0, null);

    public Kind Type { get; }

    public double? Number => Type == Kind.Number ? _value : null;

    public string? Name => Type == Kind.Name ? (string?)_payload : null;

    public byte[]? Bytes => Type == Kind.String ? (byte[]?)_payload : null;

    public Operand[]? Items => Type == Kind.Array ? (Operand[]?)_payload : null;

    public Dictionary<string, Operand>? Entries =>
        Type == Kind.Dictionary ? (Dictionary<string, Operand>?)_payload : null;

    /// <summary>
    /// The number 1 still gives false here, because only the Boolean kind is read.
    /// </summary>
    public bool IsTrue => Type == Kind.Boolean && _value != 0;

    private Operand(Kind type, double value, object? payload)
    {
        Type = type;
        _value = value;
        _payload = payload;
    }
}
