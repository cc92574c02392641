using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace ObreVia.Foundation;

/// <summary>
/// The light or dark appearance the settings ask for, and the colours code draws with that have
/// to follow it: the accent (<see cref="AppAccent"/>), the status colours, and the <c>Pdf*</c>
/// brushes of App.axaml.
/// </summary>
public static class AppTheme
{
    /// <summary>Applies <see cref="Preferences.Appearance"/>: System follows the desktop.</summary>
    public static void Apply()
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = Preferences.Shared.Appearance switch
        {
            Appearance.Light => ThemeVariant.Light,
            Appearance.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    /// <summary>Whether the app is showing its dark appearance now.</summary>
    public static bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>The accent for fills and lines (selection, current page).</summary>
    public static Color AccentColor => AppAccent.FillFor(IsDark);

    /// <summary>The accent for text and glyphs.</summary>
    public static IBrush AccentBrush => new ImmutableSolidColorBrush(AppAccent.TextFor(IsDark));

    /// <summary>Something to look at: not yet valid, a warning.</summary>
    public static IBrush CautionBrush => new ImmutableSolidColorBrush(IsDark ? Color.FromRgb(0xFC, 0xE1, 0x00) : Color.FromRgb(0x9D, 0x5D, 0x00));

    /// <summary>Something wrong: an error, a refused value.</summary>
    public static IBrush CriticalBrush => new ImmutableSolidColorBrush(IsDark ? Color.FromRgb(0xFF, 0x99, 0xA4) : Color.FromRgb(0xC4, 0x2B, 0x1C));

    /// <summary>Something done or valid.</summary>
    public static IBrush SuccessBrush => new ImmutableSolidColorBrush(IsDark ? Color.FromRgb(0x6C, 0xCB, 0x5F) : Color.FromRgb(0x0F, 0x7B, 0x0F));

    /// <summary>The ink new text is set in, whatever the appearance: the page stays white.</summary>
    public static Rgba InkBlack => Palette.Black;

    /// <summary>A brush of the app's resources (<c>PdfBarBrush</c> …) for the current appearance; transparent when there is none.</summary>
    public static IBrush Brush(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out object? value) && value is IBrush brush
            ? brush
            : Brushes.Transparent;
}
