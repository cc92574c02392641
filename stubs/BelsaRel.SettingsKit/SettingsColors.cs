// Stand-in for the BelsaRel.SettingsKit library, which no registry serves: only what ObreVia calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

/// <summary>An accent for text and fills on a light and a dark background, with the colour of text on a fill.</summary>
public sealed record SettingsAccent(Color TextLight, Color TextDark, Color OnLight, Color OnDark)
{
    public static SettingsAccent BelsaRelBlue { get; } =
        new(Color.FromRgb(0, 95, 184), Color.FromRgb(96, 170, 255), Colors.White, Color.FromRgb(0, 26, 51));
}

/// <summary>The kit's palette, as colours and as brushes under resource keys that follow the theme.</summary>
public static class SettingsColors
{
    internal const string Background = "BelsaRelSettings.Background";
    internal const string Surface = "BelsaRelSettings.Surface";
    internal const string Surface2 = "BelsaRelSettings.Surface2";
    internal const string Border = "BelsaRelSettings.Border";
    internal const string Text = "BelsaRelSettings.Text";
    internal const string Muted = "BelsaRelSettings.Muted";
    internal const string SelectedRow = "BelsaRelSettings.SelectedRow";
    internal const string Accent = "BelsaRelSettings.Accent";
    internal const string OnAccent = "BelsaRelSettings.OnAccent";

    /// <summary>The colours of a light or dark window; the selected row is the surface tinted with the accent.</summary>
    public static IReadOnlyDictionary<string, Color> Palette(bool dark, SettingsAccent accent)
    {
        Color surface = dark ? Color.FromRgb(43, 43, 46) : Colors.White;
        Color tint = dark ? accent.TextDark : accent.TextLight;
        return new Dictionary<string, Color>
        {
            [Background] = dark ? Color.FromRgb(32, 32, 35) : Color.FromRgb(246, 246, 248),
            [Surface] = surface,
            [Surface2] = dark ? Color.FromRgb(54, 54, 58) : Color.FromRgb(238, 238, 241),
            [Border] = dark ? Color.FromRgb(70, 70, 75) : Color.FromRgb(218, 218, 223),
            [Text] = dark ? Color.FromRgb(242, 242, 245) : Color.FromRgb(27, 27, 31),
            [Muted] = dark ? Color.FromRgb(162, 162, 170) : Color.FromRgb(104, 104, 112),
            [SelectedRow] = Mix(surface, tint, dark ? 0.28 : 0.16),
            [Accent] = tint,
            [OnAccent] = dark ? accent.OnDark : accent.OnLight,
        };
    }

    /// <summary>Keeps the property on the palette brush under the key, for the element's theme.</summary>
    public static void Bind(StyledElement element, AvaloniaProperty property, string key)
        => element.Bind(property, element.GetResourceObservable(key));

    /// <summary>
    /// The palette as brushes, the Fluent accent-button and switch keys taking the accent and the
    /// list selection the selected row, for one theme dictionary.
    /// </summary>
    internal static ResourceDictionary Brushes(bool dark, SettingsAccent accent)
    {
        ResourceDictionary brushes = new();
        foreach ((string key, Color color) in Palette(dark, accent))
            brushes[key] = new SolidColorBrush(color);
        foreach (string key in new[] { "AccentButtonBackground", "AccentButtonBackgroundPointerOver", "AccentButtonBackgroundPressed",
                     "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed" })
            brushes[key] = brushes[Accent];
        foreach (string key in new[] { "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed",
                     "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed" })
            brushes[key] = brushes[OnAccent];
        foreach (string key in new[] { "SystemControlHighlightListAccentLowBrush", "SystemControlHighlightListAccentMediumBrush",
                     "SystemControlHighlightListAccentHighBrush" })
            brushes[key] = brushes[SelectedRow];
        return brushes;
    }

    private static Color Mix(Color a, Color b, double share) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * share), (byte)Math.Round(a.G + (b.G - a.G) * share), (byte)Math.Round(a.B + (b.B - a.B) * share));
}
