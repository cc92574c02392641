using System.Globalization;

namespace ObreVia.Engine.Text;

/// <summary>
/// A 2-D transformation as written in a PDF: [a b c d e f], i.e. x' = x·a + y·c + e, y' = x·b + y·d + f.
///
/// Used for the concatenation matrix and the text matrix.
/// </summary>
public readonly record struct ContentMatrix(double A, double B, double C, double D, double E, double F)
{
    public static readonly ContentMatrix Identity = new(1, 0, 0, 1, 0, 0);

    public static ContentMatrix Translation(double x, double y) => new(1, 0, 0, 1, x, y);

    /// <summary>
    /// The operands are read from the end, so the sixth operand from the end is A and the last is
    /// F.
    /// </summary>
    public static ContentMatrix Of(Operation operation) => new(
        operation.Number(5), operation.Number(4), operation.Number(3),
        operation.Number(2), operation.Number(1), operation.Number(0));

    /// <summary>This matrix followed by <paramref name="other"/>: the ordinary concatenation [this][other].</summary>
    public ContentMatrix Then(ContentMatrix other) => new(
        A * other.A + B * other.C,
        A * other.B + B * other.D,
        C * other.A + D * other.C,
        C * other.B + D * other.D,
        E * other.A + F * other.C + other.E,
        E * other.B + F * other.D + other.F);

    /// <summary>Null when the matrix is singular.</summary>
    public ContentMatrix? Inverted
    {
        get
        {
            double determinant = A * D - B * C;
            // Near-zero determinants are treated as singular so the inverse never holds huge or
            // infinite values.
            if (Math.Abs(determinant) <= 1e-12) return null;
            return new(D / determinant, -B / determinant, -C / determinant, A / determinant,
                (C * F - D * E) / determinant, (B * E - A * F) / determinant);
        }
    }

    public bool IsIdentity =>
        new[] { A - 1, B, C, D - 1, E, F }.All(v => Math.Abs(v) < 1e-9);

    /// <summary>The matrix as its six numbers, the form in which it appears in content.</summary>
    public string Pdf => string.Join(" ", new[] { A, B, C, D, E, F }.Select(Format));

    public static string Format(double value)
    {
        // NaN and infinities are written as 0, since content cannot hold them; so are values too
        // small to show in six decimals.
        if (!double.IsFinite(value) || Math.Abs(value) < 5e-7) return "0";
        // Whole numbers are written without a decimal point: 2.0 becomes "2".
        if (value == Math.Round(value) && Math.Abs(value) < 1e15)
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        // Six decimals with trailing zeros trimmed, in invariant culture so a comma is never the
        // separator: 0.5 becomes "0.5".
        return value.ToString("F6", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    }
}
