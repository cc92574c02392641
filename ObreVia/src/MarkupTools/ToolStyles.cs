using ObreVia.Engine;
using ObreVia.Foundation;

namespace ObreVia.MarkupTools;

/// <summary>
/// The current color, stroke width and text size of each tool, kept in the preferences so that
/// the next annotation comes out the way the user left it.
/// </summary>
public static class ToolStyles
{
    public static event System.Action Changed;

    /// <summary>The stroke color, width and text size a tool currently draws with — stored overrides a user left, else the standard.</summary>
    public static ToolStyle Style(Tool tool) =>
        Preferences.Shared.ToolStyles.TryGetValue(tool.ToString(), out var stored) ? stored : Standard(tool);

    /// <summary>
    /// The change function receives the current style, stored or standard, and the result is stored
    /// even when it equals the standard.
    /// </summary>
    public static void Update(Tool tool, System.Func<ToolStyle, ToolStyle> change)
    {
        // Keyed by the enum name, so renaming a Tool member drops its saved style.
        Preferences.Shared.ToolStyles[tool.ToString()] = change(Style(tool));
        Preferences.Shared.Changed(nameof(Preferences.Data.ToolStyles));
        Changed?.Invoke();
    }

    /// <summary>
    /// The width 2 and size 14 defaults apply to every tool, including those that never use them.
    /// </summary>
    public static ToolStyle Standard(Tool tool) => tool switch
    {
        Tool.Highlight or Tool.Note => new(Palette.Yellow),
        Tool.Underline => new(Palette.Green),
        Tool.Strikeout => new(Palette.Red),
        Tool.Pen => new(Palette.Ink),
        Tool.Rectangle or Tool.Oval or Tool.Line or Tool.Arrow => new(Palette.Red),
        _ => new(Palette.Black),
    };
}
