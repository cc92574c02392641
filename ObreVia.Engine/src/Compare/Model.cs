/*
 * Immutable records with value equality that pair original and revised pages and describe changes.
 */
namespace ObreVia.Engine.Compare;

/// <summary>
/// Either page number may be null.
/// </summary>
public sealed record PagePair(int? Original, int? Revised, bool Visual);

public sealed record DocumentChange(ChangeKind Kind, ChangeSide Original, ChangeSide Revised, bool IsVisual);
