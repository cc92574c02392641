namespace ObreVia.Engine.Compare;

/// <summary>Строка сопоставления страниц: номер страницы слева и справа (<c>null</c> — пары нет).</summary>
public readonly record struct PageRow(int? Left, int? Right, bool Moved = false)
{ /// <summary>Номер страницы на стороне <see cref="CompareSide"/>.</summary>
    /// <summary>
    /// Null when the row has no page on that side.
    /// </summary>
    public int? Page(CompareSide side)
        => side == CompareSide.Left ? Left : Right;
}

/// <summary>Результат сравнения двух документов.</summary>
public sealed class Comparison
{
    public required IReadOnlyList<Change> Changes { get; init; }
    /// <summary>
    /// Change.Row indexes into this list. For example, PlainRows(3, 5) gives five rows, and the
    /// last two have Left null and Right 3 and 4.
    /// </summary>
    public required IReadOnlyList<PageRow> Rows { get; init; }
    public required IReadOnlySet<int> VisualRows { get; init; }
    public int LeftPageCount { get; init; }
    public int RightPageCount { get; init; }
    /// <summary>
    /// The page of the other document that goes with <paramref name="page"/>, and where on it. A
    /// page with no partner takes the nearest row that has one: the one before (at fraction 1) or
    /// the one after (at fraction 0). A paired page keeps <paramref name="fraction"/> as it is.
    /// </summary>
    public (int Page, double Fraction)? Follow(bool fromLeft, int page, double fraction)
    {
        var from = fromLeft ? CompareSide.Left : CompareSide.Right;
        var to = fromLeft ? CompareSide.Right : CompareSide.Left;
        var current = -1;
        for (var i = 0; i < Rows.Count && current < 0; i++)
            if (Rows[i].Page(from) == page) current = i;
        if (current < 0) return null;
        if (Rows[current].Page(to) is { } own) return (own, fraction);
        for (var i = current - 1; i >= 0; i--)
            if (Rows[i].Page(to) is { } before) return (before, 1);
        for (var i = current + 1; i < Rows.Count; i++)
            if (Rows[i].Page(to) is { } after) return (after, 0);
        return null;
    }

    /// <summary>Строки, сопоставляющие страницы по порядку.</summary>
    public static List<PageRow> PlainRows(int left, int right)
        => [.. Enumerable.Range(0, Math.Max(left, right)).Select(i =>
            new PageRow(i < left ? i : null, i < right ? i : null))];
}
