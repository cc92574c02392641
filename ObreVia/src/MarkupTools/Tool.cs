namespace ObreVia.MarkupTools;

/// <summary>The markup tool in use.</summary>
public enum Tool
{
    /// <summary>
    /// Select comes first, so it is the enum's default value of zero.
    /// </summary>
    Select,
    Highlight,
    Underline,
    Strikeout,
    Pen,
    Rectangle,
    Oval,
    Line,
    Arrow,
    Text,
    Note,
    EditText,
    Redact
}
