using ObreVia.Resources;

namespace ObreVia.Home;

/// <summary>
/// One article of the help window: its title and glyph, the words it is found by, and its
/// blocks of text. The texts are the Help_ strings: for a topic "Viewing", Help_Viewing_Title,
/// Help_Viewing_Words (extra search words), paragraphs _P1…, points _B1… and steps _S1….
/// </summary>
public sealed class HelpTopic
{
    /// <summary>A part of an article.</summary>
    public abstract record Block;

    /// <summary>A paragraph, from the string <paramref name="Key"/>; **runs** are set in bold.</summary>
    public sealed record Paragraph(string Key) : Block;

    /// <summary>A list with bullets, one string key to a point.</summary>
    public sealed record Points(string[] Keys) : Block;

    /// <summary>A numbered list, one string key to a step.</summary>
    public sealed record Steps(string[] Keys) : Block;

    /// <summary>A table of keys (as shown) and what they do (string keys).</summary>
    public sealed record Shortcuts((string, string)[] Items) : Block;

    /// <summary>A web link, its text from the string <paramref name="Key"/>.</summary>
    public sealed record Link(string Key, string Url) : Block;

    /// <summary>The source code, as the Help menu links it.</summary>
    private const string SourceCode = "https://source.example/pdf-editor";

    /// <summary>Every topic, in the order of the list.</summary>
    public static HelpTopic[] All { get; } =
    [
        new("GettingStarted", "\uF678", P(1), S("S1", "S2", "S3"), P(2)),
        new("Viewing", "\uF8C5", P(1), B(4), P(2), P(3), P(4)),
        new("Search", "\uF690", P(1), P(2), P(3)),
        new("Markup", "\uF47D", P(1), B(3), P(2)),
        new("Notes", "\uF56C", P(1)),
        new("Text", "\uF810", P(1), P(2)),
        new("Editing", "\uF387", P(1), P(2), B(3), P(3)),
        new("Pages", "\uF381", P(1), B(4), P(2)),
        new("Combining", "\uF53E", P(1), P(2)),
        new("Creating", "\uE4DC", P(1), B(3)),
        new("Forms", "\uEEA8", P(1), P(2), P(3)),
        new("Signing", "\uF6DD", P(1), B(3), P(2), P(3), P(4)),
        new("Certificates", "\uF27F", P(1), P(2), P(3), P(4), S("S1", "S2", "S3"), P(5), P(6)),
        new("Saving", "\uF680", P(1), P(2), B(3)),
        new("Privacy", "\uEAD1", P(1), P("P2Direct"), P(3), P(4), P("P5Direct"),
            new PrivacyLink()),
        new("License", "\uF21E", P(1), S("S1", "S2", "S3"), P(2), new Link("Help_SourceCodeLink", SourceCode)),
        new("Shortcuts", "\uF4B9", new Shortcuts(
        [
            ("Ctrl+O", "Help_Shortcut_Open"),
            ("Ctrl+N", "Help_Shortcut_New"),
            ("Ctrl+Shift+N", "Help_Shortcut_NewFromClipboard"),
            ("Ctrl+S", "Help_Shortcut_Save"),
            ("Ctrl+Shift+S", "Help_Shortcut_SaveAs"),
            ("Ctrl+P", "Help_Shortcut_Print"),
            ("Ctrl+F", "Help_Shortcut_Search"),
            ("F3, Shift+F3", "Help_Shortcut_Matches"),
            ("Ctrl+G", "Help_Shortcut_GoToPage"),
            ("Ctrl+plus, Ctrl+minus", "Help_Shortcut_Zoom"),
            ("Ctrl+2", "Help_Shortcut_FitWidth"),
            ("Ctrl+0", "Help_Shortcut_FitPage"),
            ("Ctrl+1", "Help_Shortcut_ActualSize"),
            ("Ctrl+L, Ctrl+R", "Help_Shortcut_Rotate"),
            ("Ctrl+Shift+H", "Help_Shortcut_Highlight"),
            ("Ctrl+Shift+E", "Help_Shortcut_EditText"),
            ("Ctrl+Z, Ctrl+Y", "Help_Shortcut_Undo"),
            ("Esc", "Help_Shortcut_Escape"),
            ("Ctrl+,", "Help_Shortcut_Settings"),
            ("F1", "Help_Shortcut_Help"),
            ("Ctrl+Q", "Help_Shortcut_Quit"),
        ])),
    ];

    private readonly Lazy<string> _searchText;

    private HelpTopic(string key, string glyph, params Block[] blocks)
    {
        Key = key;
        Glyph = glyph;
        // The blocks name their keys without the topic, e.g. "P1"; here they become "Help_Viewing_P1".
        Blocks = [.. blocks.Select(block => block switch
        {
            Paragraph paragraph => new Paragraph(Full(paragraph.Key)),
            Points points => new Points([.. points.Keys.Select(Full)]),
            Steps steps => new Steps([.. steps.Keys.Select(Full)]),
            PrivacyLink => new Link("Help_PrivacyPolicy", SettingsWindow.Web("privacy", ReviewClient.Language())),
            _ => block,
        })];
        _searchText = new Lazy<string>(() => string.Join(' ',
            new[] { Title, Text($"Help_{Key}_Words") }.Concat(Blocks.SelectMany(Words))).Replace("**", ""));
    }

    /// <summary>The topic's name, e.g. "Viewing", as <see cref="HelpWindow.ShowSingle"/> takes it.</summary>
    public string Key { get; }

    public string Title => Text($"Help_{Key}_Title");

    /// <summary>The topic's icon, a character of <see cref="Foundation.Icons.Regular"/>.</summary>
    public string Glyph { get; }

    /// <summary>Everything the topic is found by: its title, its extra words and all its text.</summary>
    public string SearchText => _searchText.Value;

    public IReadOnlyList<Block> Blocks { get; }

    /// <summary>The text of a string key in the language in use; the key itself if there is none.</summary>
    public static string Text(string key) => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

    private string Full(string part) => $"Help_{Key}_{part}";

    private static IEnumerable<string> Words(Block block) => block switch
    {
        Paragraph paragraph => [Text(paragraph.Key)],
        Points points => points.Keys.Select(Text),
        Steps steps => steps.Keys.Select(Text),
        Shortcuts shortcuts => shortcuts.Items.SelectMany(item => new[] { item.Item1, Text(item.Item2) }),
        Link link => [Text(link.Key)],
        _ => [],
    };

    private static Paragraph P(int number) => new("P" + number);
    private static Paragraph P(string part) => new(part);
    private static Points B(int count) => new([.. Enumerable.Range(1, count).Select(n => "B" + n)]);
    private static Steps S(params string[] parts) => new(parts);

    /// <summary>Stands for the privacy policy's link, whose address follows the language.</summary>
    private sealed record PrivacyLink : Block;
}
