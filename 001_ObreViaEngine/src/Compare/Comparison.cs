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
    /// <summary>Строки, сопоставляющие страницы по порядку.</summary>
    public static List<PageRow> PlainRows(int left, int right)
        => [.. Enumerable.Range(0, Math.Max(left, right)).Select(i =>
            new PageRow(i < left ? i : null, i < right ? i : null))];
}
