// Stand-in for the BelsaRel.SettingsKit library, which no registry serves: only what ObreVia calls.
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

/// <summary>A settings window: a sidebar of sections beside the page of the chosen one.</summary>
public class SettingsWindow : Window
{
    public SettingsWindow(SettingsConfig config, string firstSectionId)
    {
        Title = config.Texts.Settings;
        View = new SettingsView(this, config);
        Content = View;
        View.Show(firstSectionId);
    }

    /// <summary>The sidebar and the page showing.</summary>
    public SettingsView View { get; }
}

/// <summary>What the window shows: the sections, the app, the texts, the accent, and how links open.</summary>
public sealed class SettingsConfig
{
    public required IReadOnlyList<SettingsSection> Sections { get; init; }
    public required SettingsTexts Texts { get; init; }
    public required SettingsAppInfo App { get; init; }
    public required SettingsAccent Accent { get; init; }
    public required Action<string> OpenUrl { get; init; }
}

/// <summary>One entry of the sidebar; its page is built by <paramref name="page"/> each time it shows.</summary>
public sealed class SettingsSection(string id, string title, SettingsIcon icon, Func<SettingsContext, Control> page)
{
    public string Id => id;
    public string Title => title;
    public SettingsIcon Icon => icon;
    internal Func<SettingsContext, Control> Page => page;
}

/// <summary>The window's own words, in the app's language.</summary>
public sealed class SettingsTexts
{
    public string Close { get; init; } = "";
    public string Settings { get; init; } = "";
    /// <summary>The sidebar's accessible name.</summary>
    public string Sections { get; init; } = "";
    public string Coffee { get; init; } = "";
    /// <summary>Formats the version on the About page, {0} being <see cref="SettingsAppInfo.Version"/>.</summary>
    public string VersionFormat { get; init; } = "{0}";
    public string Links { get; init; } = "";
    public string Privacy { get; init; } = "";
    public string PrivacyLabel { get; init; } = "";
    public string PrivacyText { get; init; } = "";
}

/// <summary>The app as the About page presents it.</summary>
public sealed class SettingsAppInfo
{
    public IImage? Icon { get; init; }
    public IImage? IconDark { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Description { get; init; } = "";
    public string? CoffeeUrl { get; init; }
    public IReadOnlyList<SettingsLinkItem> Links { get; init; } = [];
    public SettingsLinkItem? PrivacyPolicy { get; init; }
}

/// <summary>A link that opens <see cref="Url"/>, or runs <see cref="Action"/> when there is none.</summary>
public sealed record SettingsLinkItem(string Title, string? Url, Action? Action);

/// <summary>A section's icon: one glyph of an icon font.</summary>
public sealed class SettingsIcon
{
    private readonly string _glyph;
    private readonly FontFamily _font;

    private SettingsIcon(string glyph, FontFamily font) => (_glyph, _font) = (glyph, font);

    public static SettingsIcon Glyph(string glyph, FontFamily font) => new(glyph, font);

    internal Control Build() => new TextBlock
    {
        Text = _glyph, FontFamily = _font, FontSize = 18, Width = 22,
        VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
    };
}

/// <summary>What a page is built with.</summary>
public sealed class SettingsContext(SettingsWindow window, SettingsConfig config)
{
    public SettingsWindow Window => window;
    public SettingsConfig Config => config;
}

/// <summary>The sidebar of sections, the page of the chosen one and a Close button, in the kit's palette.</summary>
public sealed class SettingsView : Grid
{
    private readonly SettingsConfig _config;
    private readonly SettingsContext _context;
    private readonly ListBox _list = new();
    private readonly TextBlock _heading = new() { FontSize = 22, FontWeight = FontWeight.SemiBold, Margin = new Thickness(28, 22, 28, 4) };
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    internal SettingsView(SettingsWindow window, SettingsConfig config)
    {
        _config = config;
        _context = new SettingsContext(window, config);
        Current = config.Sections[0];

        foreach (bool dark in new[] { false, true })
            Resources.ThemeDictionaries[dark ? ThemeVariant.Dark : ThemeVariant.Light] = SettingsColors.Brushes(dark, config.Accent);
        SettingsColors.Bind(this, TextElement.ForegroundProperty, SettingsColors.Text);
        SettingsColors.Bind(this, BackgroundProperty, SettingsColors.Background);

        ColumnDefinitions = new ColumnDefinitions("220,*");

        foreach (SettingsSection section in config.Sections)
        {
            StackPanel item = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
            item.Children.Add(section.Icon.Build());
            item.Children.Add(new TextBlock { Text = section.Title, VerticalAlignment = VerticalAlignment.Center });
            _list.Items.Add(new ListBoxItem { Content = item, Padding = new Thickness(12, 8) });
        }
        AutomationProperties.SetName(_list, config.Texts.Sections);
        _list.Background = Brushes.Transparent;
        _list.SelectionChanged += (_, _) =>
        {
            if (_list.SelectedIndex >= 0) Open(config.Sections[_list.SelectedIndex]);
        };

        DockPanel sidebar = new() { Margin = new Thickness(8, 16, 8, 8) };
        TextBlock title = new() { Text = config.Texts.Settings, FontSize = 18, FontWeight = FontWeight.SemiBold, Margin = new Thickness(12, 4, 12, 12) };
        DockPanel.SetDock(title, Dock.Top);
        sidebar.Children.Add(title);
        sidebar.Children.Add(_list);
        Border side = new() { Child = sidebar, BorderThickness = new Thickness(0, 0, 1, 0) };
        SettingsColors.Bind(side, Border.BackgroundProperty, SettingsColors.Surface2);
        SettingsColors.Bind(side, Border.BorderBrushProperty, SettingsColors.Border);
        Children.Add(side);

        Button close = new() { Content = config.Texts.Close, HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(28, 8, 28, 16), MinWidth = 96 };
        close.Click += (_, _) => window.Close();
        DockPanel main = new();
        DockPanel.SetDock(_heading, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        main.Children.Add(_heading);
        main.Children.Add(close);
        main.Children.Add(_scroll);
        SetColumn(main, 1);
        Children.Add(main);
    }

    /// <summary>The section showing.</summary>
    public SettingsSection Current { get; private set; }

    /// <summary>Shows the section with this id; an unknown id shows the first.</summary>
    public void Show(string id)
    {
        int index = _config.Sections.ToList().FindIndex(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        _list.SelectedIndex = Math.Max(0, index);
    }

    private void Open(SettingsSection section)
    {
        Current = section;
        _heading.Text = section.Title;
        // Built anew each time the section opens, so it shows the settings as they are now (sync may
        // have changed them while another section showed).
        Control page = section.Page(_context);
        page.Margin = new Thickness(28, 12, 28, 20);
        _scroll.Content = page;
        _scroll.Offset = default;
    }
}
