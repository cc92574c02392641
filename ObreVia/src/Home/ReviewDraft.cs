namespace ObreVia.Home;

/// <summary>
/// A review as typed in the review window, and the rules it must meet before it is sent:
/// one to five stars, a name of 2 to 60 characters and a text of 20 to 800, both counted
/// without the spaces around them.
/// </summary>
public sealed record ReviewDraft(int Rating, string Name, string Text)
{
    public const int NameMin = 2, NameMax = 60, TextMin = 20, TextMax = 800;

    /// <summary>The name as sent: trimmed, with each run of white space made one space.</summary>
    public string CleanName => string.Join(' ', (Name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The text as sent: trimmed, with Windows and old Mac line ends made "\n".</summary>
    public string CleanText => (Text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();

    /// <summary>The first rule not met — "rating", "name" or "text" — or null when the draft can be sent.</summary>
    public string? Problem()
    {
        if (Rating is < 1 or > 5) return "rating";
        if (CleanName.Length is < NameMin or > NameMax) return "name";
        if (CleanText.Length is < TextMin or > TextMax) return "text";
        return null;
    }
}
