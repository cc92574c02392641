namespace ObreVia.Engine;

/// <summary>Character indices within a page's text, as PDFium counts them.</summary>
public readonly record struct CharRange(int Start, int Count)
{
    /// <summary>
    /// Exclusive: Start 3 and Count 4 cover indices 3 to 6, and End is 7.
    /// </summary>
    public int End => Start + Count;

    /// <summary>
    /// A negative Count also counts as empty.
    /// </summary>
    public bool IsEmpty => Count <= 0;

    /// <summary>A range from drag endpoints, which arrive in either order.</summary>
    public static CharRange FromBounds(int start, int end) => new(Math.Min(start, end), Math.Abs(end - start));
}
