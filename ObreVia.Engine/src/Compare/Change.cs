namespace ObreVia.Engine.Compare;

/// <summary>Отметка: номер страницы и прямоугольник на ней.</summary>
public readonly record struct PageMark(int Page, PdfRect Rect);

/// <summary>Одна сторона изменения.</summary>
public sealed class ChangeSide
{
    /// <summary>
    /// When present, Marks[0] decides First and Page ahead of Anchor.
    /// </summary>
    public IReadOnlyList<PageMark> Marks { get; init; } = [];
    /// <summary>Текст на этой стороне.</summary>
    public string Text { get; init; } = "";
    /// <summary>
    /// First and Page use this only when Marks is empty. It may be null as well.
    /// </summary>
    public PageMark? Anchor { get; init; }
    /// <summary>Первая отметка, а если отметок нет — якорь.</summary>
    public PageMark? First
        => Marks.Count > 0 ? Marks[0] : Anchor;
    /// <summary>Страница первой отметки или якоря.</summary>
    public int? Page
        => Marks.Count > 0 ? Marks[0].Page : Anchor?.Page;
    /// <summary>
    /// Shared side with no marks, empty text and no anchor, so its First and Page are null.
    /// </summary>
    public static readonly ChangeSide None = new();
}

/// <summary>Одно найденное изменение.</summary>
public sealed class Change
{
    public required ChangeKind Kind { get; init; }
    public required ChangeSide Left { get; init; }
    public required ChangeSide Right { get; init; }
    /// <summary>Визуальное изменение.</summary>
    public bool IsVisual { get; init; }
    /// <summary>Сторона изменения для указанной колонки.</summary>
    public ChangeSide Side(CompareSide side)
        => side == CompareSide.Left ? Left : Right;

    /// <summary>Номер строки в <see cref="Comparison.Rows"/>.</summary>
    public int Row { get; internal set; }
    internal double Order { get; set; }

    public override string ToString()
        => $"{Kind} {Left.Page}/{Right.Page} \"{Left.Text}\" -> \"{Right.Text}\"";
}
