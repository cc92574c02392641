// Stand-in for the BelsaRel.SettingsKit library, which no registry serves: only what ObreVia calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

/// <summary>The About page built from <see cref="SettingsAppInfo"/>.</summary>
public static class SettingsAbout
{
    /// <summary>
    /// The app's mark, name, version and description, the coffee button, the links and the
    /// privacy group, one under another in a panel the caller may add to.
    /// </summary>
    public static Control Page(SettingsContext context)
    {
        SettingsAppInfo app = context.Config.App;
        SettingsTexts texts = context.Config.Texts;

        Image mark = new() { Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top };
        void ShowMark() => mark.Source = context.Window.ActualThemeVariant == ThemeVariant.Dark ? app.IconDark ?? app.Icon : app.Icon;
        void ThemeChanged(object? sender, EventArgs e) => ShowMark();
        ShowMark();
        // Only while the page shows: a page is built anew each time its section opens.
        mark.AttachedToVisualTree += (_, _) => { ShowMark(); context.Window.ActualThemeVariantChanged += ThemeChanged; };
        mark.DetachedFromVisualTree += (_, _) => context.Window.ActualThemeVariantChanged -= ThemeChanged;

        StackPanel about = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        about.Children.Add(new TextBlock { Text = app.Name, FontSize = 22, FontWeight = FontWeight.SemiBold });
        about.Children.Add(SettingsUi.Value(string.Format(texts.VersionFormat, app.Version), SettingsTone.Muted));
        about.Children.Add(new TextBlock { Text = app.Description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        if (!string.IsNullOrEmpty(app.CoffeeUrl))
        {
            SettingsButton coffee = SettingsUi.Button(texts.Coffee, () => context.Config.OpenUrl(app.CoffeeUrl), SettingsButtonKind.Primary, true);
            coffee.HorizontalAlignment = HorizontalAlignment.Left;
            coffee.Margin = new Thickness(0, 10, 0, 0);
            about.Children.Add(coffee);
        }
        DockPanel head = new();
        mark.Margin = new Thickness(0, 0, 18, 0);
        head.Children.Add(mark);
        head.Children.Add(about);

        List<Control> privacy = [SettingsUi.Row(texts.PrivacyLabel, texts.PrivacyText)];
        if (app.PrivacyPolicy is { } policy)
            privacy.Add(SettingsUi.Row(null, null, Link(policy, context)));

        return SettingsUi.Page(head,
            SettingsUi.Group(texts.Links, app.Links.Select(l => (Control)SettingsUi.Row(null, null, Link(l, context))).ToList()),
            SettingsUi.Group(texts.Privacy, privacy));
    }

    /// <summary>A link opens its address through the config's OpenUrl, or runs its action.</summary>
    private static Control Link(SettingsLinkItem item, SettingsContext context)
    {
        Button link = new()
        {
            Content = item.Title, Background = Brushes.Transparent, BorderThickness = default, Padding = new Thickness(0, 2),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        SettingsColors.Bind(link, Button.ForegroundProperty, SettingsColors.Accent);
        link.Click += (_, _) =>
        {
            if (item.Url is { } url) context.Config.OpenUrl(url);
            else item.Action?.Invoke();
        };
        return link;
    }
}

/// <summary>Addresses on the maker's website, by path and language.</summary>
public static class SettingsWeb
{
    /// <summary>The website; a reserved name, since no real host is reached from here.</summary>
    private const string Site = "https://belsarel.example/";

    /// <summary>The page at <paramref name="path"/> in the language, e.g. "https://belsarel.example/de/pdf/privacy".</summary>
    public static string Page(string path, string lang)
        => Site + (string.IsNullOrEmpty(lang) ? "" : lang + "/") + path;

    /// <summary>A link to the support page.</summary>
    public static SettingsLinkItem Support(string title, string lang) => new(title, Page("support", lang), null);
}

/// <summary>Where the coffee button leads.</summary>
public static class CoffeeLink
{
    public static string Address => SettingsWeb.Page("coffee", "");
}

/// <summary>Addresses that belong to this installation.</summary>
public static class InstallationId
{
    /// <summary>The coffee page in the language.</summary>
    public static Uri CoffeeAddress(string lang) => new(SettingsWeb.Page("coffee", lang));
}
