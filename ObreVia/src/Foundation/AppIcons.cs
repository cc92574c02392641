using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

using ObreVia.Platform;

namespace ObreVia.Foundation;

/// <summary>
/// The application mark, in a variant for a light and one for a dark appearance.
/// </summary>
public static class AppIcons
{
    private const string Assets = "avares://ObreVia/Assets/";

    /// <summary>
    /// Each bitmap is decoded on first use and then kept. The window icons wrap the same bitmaps
    /// rather than loading them again.
    /// </summary>
    private static readonly Lazy<Bitmap> s_light = new(() => Load("AppIcon.png"));
    private static readonly Lazy<Bitmap> s_dark = new(() => Load("AppIcon-dark.png"));
    private static readonly Lazy<WindowIcon> s_lightIcon = new(() => new WindowIcon(s_light.Value));
    private static readonly Lazy<WindowIcon> s_darkIcon = new(() => new WindowIcon(s_dark.Value));

    /// <summary>The mark drawn for an appearance - the dark variant in a dark one, the light one otherwise.</summary>
    public static Bitmap For(bool dark) => dark ? s_dark.Value : s_light.Value;

    /// <summary>The mark for the application's own theme, which may be overridden against the system.</summary>
    public static Bitmap Logo => For(global::Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark);

    /// <summary>The icon the shell is given, following the system appearance.</summary>
    public static WindowIcon WindowIcon => SystemAppearance.IsDark ? s_darkIcon.Value : s_lightIcon.Value;

    /// <summary>
    /// The mark as an image of the given size. While it is in the visual tree it follows the
    /// application's theme.
    /// </summary>
    public static Image LogoImage(double size)
    {
        var image = new Image { Width = size, Height = size, Source = Logo };
        // The source is set again on attach because the theme may have changed while the image was
        // detached and not listening.
        image.AttachedToVisualTree += (_, _) =>
        {
            image.Source = Logo;
            if (global::Avalonia.Application.Current is { } app)
                app.ActualThemeVariantChanged += ThemeChanged;
        };
        // Unsubscribing on detach keeps the application's event from holding on to an image that
        // has left the tree.
        image.DetachedFromVisualTree += (_, _) =>
        {
            if (global::Avalonia.Application.Current is { } app)
                app.ActualThemeVariantChanged -= ThemeChanged;
        };
        return image;

        // One handler, so the detach takes off the same delegate the attach subscribed.
        void ThemeChanged(object? sender, EventArgs e) => image.Source = Logo;
    }

    private static Bitmap Load(string name)
    {
        var stream = AssetLoader.Open(new Uri(Assets + name));
        return new Bitmap(stream);
    }

    /// <summary>
    /// Give the mark to a window. <see cref="Start"/> does this for every window as it opens,
    /// and again for the open ones when the system appearance changes.
    /// </summary>
    public static void Apply(Window window)
    {
        try
        {
            window.Icon = WindowIcon;
        }
        catch (System.IO.IOException)
        {
            // An icon missing from the bundle: the window opens without its mark.
        }
    }

    public static void Start()
    {
        // Without this guard a second call would register both handlers again, and every window
        // would receive its icon twice.
        if (s_started)
            return;
        s_started = true;

        // A class handler, so it runs for every Window that opens, including windows created after
        // this call.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // Windows shown in the taskbar, or that already carry an icon, get the mark.
            if (window.ShowInTaskbar || window.Icon is not null)
                Apply(window);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        SystemAppearance.Changed += () =>
        {
            // Only the classic desktop lifetime lists its windows. Under any other lifetime an
            // appearance change leaves the icons as they are.
            if (global::Avalonia.Application.Current?.ApplicationLifetime
                is not IClassicDesktopStyleApplicationLifetime lifetime)
                return;
            foreach (var window in lifetime.Windows)
                if (window.ShowInTaskbar || window.Icon is not null)
                    Apply(window);
        };
    }

    private static bool s_started;
}
