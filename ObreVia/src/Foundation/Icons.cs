namespace ObreVia.Foundation;

/// <summary>The icon fonts the glyph buttons and labels are drawn with (Fluent System Icons).</summary>
public static class Icons
{
    /// <summary>The outlined glyphs; also App.axaml's <c>IconFont</c>.</summary>
    public static FontFamily Regular { get; } = new("avares://ObreVia/Assets/Fonts#FluentSystemIcons-Regular");

    /// <summary>The same glyphs, filled.</summary>
    public static FontFamily FilledFont { get; } = new("avares://ObreVia/Assets/Fonts#FluentSystemIcons-Filled");
}
