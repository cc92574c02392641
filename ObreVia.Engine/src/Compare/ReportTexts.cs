namespace ObreVia.Engine.Compare;

/// <summary>Тексты отчёта о сравнении на текущем языке интерфейса. Задаются снаружи.</summary>
public sealed record ReportTexts
{
    /// <summary>Заголовок отчёта.</summary>
    public required string Title { get; init; }
    /// <summary>Название левой колонки.</summary>
    public required string LeftName { get; init; }
    /// <summary>Название правой колонки.</summary>
    public required string RightName { get; init; }
    public required string Changes { get; init; }
    public required string Summary { get; init; }
    /// <summary>
    /// Visual changes of this kind still get this label.
    /// </summary>
    public required string Added { get; init; }
    public required string Removed { get; init; }
    /// <summary>
    /// Also the fallback for any kind other than Added, Removed or Moved. A visual change of kind
    /// Changed gets ChangedArea instead.
    /// </summary>
    public required string Changed { get; init; }
    /// <summary>Подпись перемещённого текста.</summary>
    public required string Moved { get; init; }
    /// <summary>Подпись визуального изменения.</summary>
    public required string ChangedArea { get; init; }
    public required string ScannedPage { get; init; }
    /// <summary>Подпись страницы по её номеру.</summary>
    public required System.Func<int, string> Page { get; init; }

    /// <summary>Название вида изменения на языке отчёта.</summary>
    public string Kind(Change change)
        => change.IsVisual && change.Kind == ChangeKind.Changed ? ChangedArea :
            change.Kind switch { ChangeKind.Added => Added, ChangeKind.Removed => Removed, ChangeKind.Moved => Moved, _ => Changed };
}
