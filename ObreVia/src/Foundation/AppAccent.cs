using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

using BelsaRel.SettingsKit;

namespace ObreVia.Foundation;

/// <summary>
/// The accent colour in a light and a dark appearance, so it matches the settings window rather than
/// following the OS accent.
///
/// Fluent reads its accent colours from two places: the `Resources` of the `Application` and the
/// FluentTheme style's own `Resources`. A ColorPaletteResources on the style sets the base Fluent derives
/// its accent shades from, and the `SystemAccentColor` keys are also set in both resource dictionaries.
/// </summary>
public static class AppAccent
{
    public static readonly Color FillLight = Color.FromRgb(17, 126, 77);
    public static readonly Color FillDark = Color.FromRgb(60, 172, 119);
    /// <summary>The same greens, tuned for text and glyphs on the window background.</summary>
    public static readonly Color TextLight = Color.FromRgb(16, 122, 75);
    public static readonly Color TextDark = Color.FromRgb(76, 179, 130);
    public static readonly Color OnLight = Color.FromRgb(255, 255, 255);
    public static readonly Color OnDark = Color.FromRgb(4, 23, 13);

    /// <summary>The settings window's accent pair.</summary>
    public static SettingsAccent Settings { get; } = new(TextLight, TextDark, OnLight, OnDark);

    /// <summary>The Fluent keys the accent drives: the accent itself and its six derivatives.</summary>
    public static readonly string[] FluentKeys =
    [
        "SystemAccentColor",
        "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3",
        "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3",
    ];

    /// <summary>
    /// In light mode the accent itself and the two darkest derivatives take the text green, and
    /// every other key takes the fill for the appearance, so the base colour also serves as
    /// foreground on a light background.
    /// </summary>
    public static Color FluentColor(string key, bool dark) => key switch
    {
        "SystemAccentColor" when dark => FillDark,
        "SystemAccentColor" or "SystemAccentColorDark2" or "SystemAccentColorDark3" when !dark => TextLight,
        _ => FillFor(dark),
    };

    public static Color TextFor(bool dark) => dark ? TextDark : TextLight;
    public static Color FillFor(bool dark) => dark ? FillDark : FillLight;

    /// <summary>
    /// Both variants are written to the application's resources. The palette and the theme's own
    /// resources are set only when a FluentTheme is among the styles.
    /// </summary>
    public static void Install(Application app)
    {
        FluentTheme? theme = app.Styles.OfType<FluentTheme>().FirstOrDefault();
        foreach (bool dark in new[] { false, true })
        {
            ThemeVariant variant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
            Put(app.Resources, variant, dark, theme: false);
            if (theme is not null)
            {
                theme.Palettes[variant] = new ColorPaletteResources { Accent = FillFor(dark) };
                Put(theme.Resources, variant, dark, theme: true);
            }
        }
    }

    private static void Put(IResourceDictionary resources, ThemeVariant variant, bool dark, bool theme)
    {
        // A variant's existing dictionary is reused so other keys in it survive. An entry that is
        // not a ResourceDictionary is replaced.
        if (!resources.ThemeDictionaries.TryGetValue(variant, out var existing) ||
            existing is not ResourceDictionary dictionary)
        {
            dictionary = [];
            resources.ThemeDictionaries[variant] = dictionary;
        }

        // In the theme's own dictionary the base key always takes the fill, even in light mode
        // where the application's resources hold the text green.
        foreach (string key in FluentKeys)
            dictionary[key] = theme && key == "SystemAccentColor" ? FillFor(dark) : FluentColor(key, dark);
    }

    /// <summary>The WCAG contrast ratio of two colours, 1 (none) to 21.</summary>
    public static double Contrast(Color a, Color b)
    {
        static double Channel(byte value)
        {
            double c = value / 255.0;
            // sRGB channel to linear light, as the WCAG luminance formula requires.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        static double Luminance(Color c) => 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);

        double la = Luminance(a), lb = Luminance(b);
        // White against black gives (1 + 0.05) / (0 + 0.05) = 21. Equal colours give 1. The
        // argument order does not matter.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
}
