namespace ObreVia.Engine.Text;

/// <summary>
/// A plain enum counted from zero; adding a member in the middle renumbers the ones after it.
/// </summary>
public enum TextEditProblem
{
    /// <summary>
    /// Nothing here reads as what was selected.
    /// </summary>
    NotMatched,
    SharesLine,
    ClipsContent,
    PageChanged,
    InGraphic,
    Angled,
    Joined,
    Invisible,
    NoUnicode,
    /// <summary>
    /// The document no longer reads as the change that was made.
    /// </summary>
    ReadBack,
    OtherText,
    OtherPixels,
    NotDrawn,
}
