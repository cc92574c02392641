/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF number, integer or real. An integer keeps its exact 64-bit value; <see cref="Value"/> is
/// defined for both kinds.
/// </summary>
public sealed class PdfNumber : PdfObject
{
    private readonly long _integer;

    /// <summary>
    /// Initializes a new integer.
    /// </summary>
    /// <param name="value">The integer value.</param>
    public PdfNumber(long value)
    {
        _integer = value;
        Value = value;
        IsInteger = true;
    }

    /// <summary>
    /// Initializes a new real.
    /// </summary>
    /// <param name="value">The real value.</param>
    public PdfNumber(double value)
    {
        Value = value;
    }

    /// <summary>
    /// Gets a value indicating whether the number was made from an integer.
    /// </summary>
    public bool IsInteger { get; }

    /// <summary>
    /// Gets the value as a real.
    /// </summary>
    public double Value { get; }

    /// <summary>
    /// Gets the value as a 64-bit integer; a real is truncated and held within range.
    /// </summary>
    public long Long => IsInteger ? _integer : (long)Math.Clamp(Value, long.MinValue, long.MaxValue);

    /// <summary>
    /// Gets the value as a 32-bit integer; out-of-range values are held at the nearest bound.
    /// </summary>
    public int Int => IsInteger ? (int)Math.Clamp(_integer, int.MinValue, int.MaxValue) : (int)Math.Clamp(Value, int.MinValue, int.MaxValue);
}
