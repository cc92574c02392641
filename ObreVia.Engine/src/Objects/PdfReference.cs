using System;

/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// PDF indirect object reference.
/// </summary>
public sealed class PdfReference : PdfObject, IEquatable<PdfReference>
{
    /// <summary>
    /// Initializes a new instance.
    /// </summary>
    /// <param name="number">The number value to use.</param>
    /// <param name="generation">The generation value to use.</param>
    public PdfReference(int number, int generation)
    {
        // No range check is made here; the parser only builds references from a non-negative
        // number and an unsigned generation.
        Number = number;
        Generation = generation;
    }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public int Number { get; }
    /// <summary>
    /// Gets the value.
    /// </summary>
    public int Generation { get; }
    /// <summary>
    /// Executes the equals operation.
    /// </summary>
    /// <param name="other">The other value used by the operation.</param>
    public bool Equals(PdfReference? other)
    {
        // Equality is by value on number and generation, so two separately parsed references to
        // the same object compare equal and can serve as dictionary keys.
        return other is not null && other.Number == Number && other.Generation == Generation;
    }
    /// <summary>
    /// Executes the equals operation.
    /// </summary>
    /// <param name="obj">The obj value to use.</param>
    public override bool Equals(object? obj)
    {
        return Equals(obj as PdfReference);
    }
    /// <summary>
    /// Executes the get hash code operation.
    /// </summary>
    public override int GetHashCode()
    {
        // Hash combines the same two fields used by Equals, keeping the two consistent.
        return HashCode.Combine(Number, Generation);
    }
}
