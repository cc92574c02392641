namespace ObreVia.Engine.Compare;

/// <summary>How a difference between two pages reads: what was added, what was removed, what was there and changed, and what only moved.</summary>
public enum ChangeKind
{
    /// <summary>
    /// Four values counted from zero; a difference has one kind, not a combination.
    /// </summary>
    Added,
    Removed,
    Changed,
    Moved,
}

/// <summary>On which of the two pages a difference is, for drawing its marker on the page it belongs to.</summary>
public enum CompareSide
{
    Left,
    Right,
}
