/*
 * Builds a help window with a searchable topic list on the left and a scrolling article pane on
 * the right, and keeps at most one such window open at a time through a static reference. Typing
 * in the search box runs Filter, which rebuilds the list from HelpTopic.All, and changing the
 * list's selection runs ShowArticle, which turns each block of the chosen topic into controls
 * through Render and Rich. Select clears the search so that the list once more matches
 * HelpTopic.All in order before it picks a topic by its index there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;
using Avalonia.Media;
using FontFamily = Avalonia.Media.FontFamily;

namespace ObreVia.Home;

/// <summary>A help page among the words and a guide of clicks, not a manual.</summary>
public sealed class HelpWindow : Window {
    // The address of ObreVia for Linux.
    public const string SupportAddress =
        "mailto:support@pdfdesk.example?subject=ObreVia%20for%20Linux";

    /// <summary>
    /// The one open window, or null when none is open; ShowSingle sets it and the Closed handler
    /// clears it.
    /// </summary>
    static HelpWindow? s_shown;
    internal static HelpWindow? Shown => s_shown;

    /// <summary>Open new or bring the open one forward, on the topic wanted.</summary>
    public static void ShowSingle(string? topic = null) {
        // The first call creates and shows the window; later calls reuse it and only change the
        // topic and bring it forward.
        if (s_shown == null) {
            s_shown = new HelpWindow();
            // Clearing the reference on close makes the next call build a new window rather than
            // reuse a closed one.
            s_shown.Closed += (_, _) => s_shown = null;
            Foundation.AppWindows.Track(s_shown);
            s_shown.Show();
        }
        // A null topic keeps whatever is already selected.
        if (topic != null) s_shown.Select(topic);
        Foundation.AppWindows.Activate(s_shown);
    }

    /// <summary>
    /// The search box, topic list, article panel and its scroller are built once here and refilled
    /// by Filter and ShowArticle.
    /// </summary>
    readonly TextBox _search;
    readonly ListBox _topics;
    readonly StackPanel _article;
    readonly ScrollViewer _scroller;

    internal HelpWindow() {
        Title = ObreVia.Resources.Strings.Help_Window;
        Width = 980;  Height = 700;
        MinWidth = 640;  MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _search = new TextBox {
            PlaceholderText = ObreVia.Resources.Strings.Help_Search,
            Margin = new Thickness(12, 12, 12, 8),
            Padding = new Thickness(32, 6, 8, 6),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        Grid searchBox = new Grid();
        searchBox.Children.Add(_search);
        searchBox.Children.Add(new TextBlock {
            Text = "\uF690",
            FontFamily = Foundation.Icons.Regular, FontSize = 15,
            Margin = new Thickness(22, 4, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false, Opacity = 0.7,
        });
        AutomationProperties.SetName(_search, ObreVia.Resources.Strings.Help_Search);
        _search.TextChanged += (_, _) => Filter();
        // Pressing Down in the search box moves focus into the list.
        _search.KeyDown += (_, e) => {
            if (e.Key != Key.Down || _topics.ItemCount == 0) return;
            // With no selection, SelectedIndex is -1, so Math.Max moves focus to the first row
            // instead.
            _topics.ContainerFromIndex(Math.Max(0, _topics.SelectedIndex))
                ?.Focus();
            e.Handled = true;
        };

        _topics = new ListBox { BorderThickness = new Thickness(0), Padding = new Thickness(6, 0, 6, 8) };
        _topics.Classes.Add("navigation");
        // Only rows built by TopicItem carry a HelpTopic tag, so a null selection while the list
        // is cleared renders nothing.
        _topics.SelectionChanged += (_, _) => { if (_topics.SelectedItem is ListBoxItem { Tag: HelpTopic topic }) ShowArticle(topic); };

        // DockPanel, not Grid plus a star row: the list scrolls itself and needs a measured height.
        DockPanel left = new DockPanel { Width = 260 };
        DockPanel.SetDock(searchBox, Dock.Top);
        left.Children.Add(searchBox);
        left.Children.Add(_topics);
        Border sidebar = new Border { Child = left, BorderThickness = new Thickness(0, 0, 1, 0) };
        sidebar.Bind(Border.BorderBrushProperty, sidebar.GetResourceObservable("PdfDividerBrush"));
        sidebar.Bind(Border.BackgroundProperty, sidebar.GetResourceObservable("PdfBarBrush"));

        _article = new StackPanel { Margin = new Thickness(36, 28, 36, 32), MaxWidth = 660, HorizontalAlignment = HorizontalAlignment.Left };
        _scroller = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = _article };

        DockPanel root = new DockPanel();
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);
        root.Children.Add(_scroller);
        Content = root;

        // The modifiers must equal Control exactly, so Ctrl+Shift+F is not caught.
        AddHandler(KeyDownEvent, (_, e) => {
            if (e.Key == Key.F && e.KeyModifiers == KeyModifiers.Control) { _search.Focus(); _search.SelectAll(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);   // tunnel, so it wins even inside the text box

        // The SelectionChanged handler is already attached, so this first fill also selects the
        // first topic and renders its article.
        Filter();
    }

    /// <summary>
    /// Each row comes from TopicItem, whose Tag is always a HelpTopic, so the cast holds.
    /// </summary>
    internal IReadOnlyList<HelpTopic> ShownTopics =>
        [.. _topics.Items.OfType<ListBoxItem>().Select(item => (HelpTopic)item.Tag!)];
    internal HelpTopic? SelectedTopic => (_topics.SelectedItem as ListBoxItem)?.Tag as HelpTopic;
    internal void SearchFor(string text) => _search.Text = text;

    /// <summary>
    /// Rebuilds the list from the search text and then picks which row stays selected.
    /// </summary>
    void Filter() {
        // Splitting "zoom  page" on spaces with empty parts removed gives the two words "zoom" and
        // "page". An empty box gives no words, and All over no words is true, so every topic is
        // then shown.
        string[] words = (_search.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        // A topic is shown only if its SearchText contains every word, ignoring case and accents,
        // so "Zoom" matches "zoom" and "resume" matches "résumé".
        var shown = HelpTopic.All.Where(topic => words.All(word => compare.IndexOf(topic.SearchText, word, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0)).ToList();

        // Read before Clear, since clearing the list loses the selection.
        HelpTopic? selected = SelectedTopic;
        _topics.Items.Clear();
        foreach (var topic in shown) _topics.Items.Add(TopicItem(topic));
        // If the old topic is still shown it stays selected. Otherwise the first row is chosen, or
        // -1 when nothing matched.
        int keep = selected == null ? -1 : shown.IndexOf(selected);
        _topics.SelectedIndex = keep >= 0 ? keep : shown.Count > 0 ? 0 : -1;
        // Setting -1 renders no article, so the previous one is removed here and does not linger
        // beside an empty list.
        if (shown.Count == 0) _article.Children.Clear();
    }

    static ListBoxItem TopicItem(HelpTopic topic) {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock {
            Text = topic.Glyph,
            FontFamily = Foundation.Icons.Regular, FontSize = 16,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock {
            Text = topic.Title, VerticalAlignment = VerticalAlignment.Center });
        var item = new ListBoxItem { Content = row, Tag = topic };
        // The row's own text is enough as the name.
        AutomationProperties.SetName(item, topic.Title);
        return item;
    }

    /// <summary>
    /// An unknown key leaves the list unfiltered, with the selection that Filter kept or chose.
    /// </summary>
    void Select(string key) {
        // TextChanged comes later (it is posted), so the list is rebuilt here with no words
        // applied before an index into it is taken.
        _search.Text = "";
        Filter();
        // The index is taken in HelpTopic.All, which matches the list's order only because Filter
        // just ran with no words.
        int index = Array.FindIndex(HelpTopic.All, topic => topic.Key == key);
        if (index >= 0) _topics.SelectedIndex = index;
    }

    /// <summary>
    /// Replaces the article pane with the topic's heading, its blocks, a divider and a support
    /// link.
    /// </summary>
    void ShowArticle(HelpTopic topic) {
        _article.Children.Clear();

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
        TextBlock glyph;
        // The glyph is kept in a variable so that its foreground can be bound after it is added.
        heading.Children.Add(glyph = new TextBlock {
            Text = topic.Glyph,
            FontFamily = Foundation.Icons.Regular, FontSize = 28,
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center });
        // The accent colour does not follow a box going dark, so a converter reads it afresh.
        glyph.Bind(TextBlock.ForegroundProperty,
            glyph.GetResourceObservable("SystemAccentColor",
                 color => (IBrush?)(color is Color c ? new SolidColorBrush(c) : null)));
        heading.Children.Add(new TextBlock {
            Text = topic.Title, FontSize = 28, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        _article.Children.Add(heading);

        foreach (var block in topic.Blocks) _article.Children.Add(Render(block));

        var line = new Border { Height = 1, Margin = new Thickness(0, 12, 0, 12) };
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("PdfDividerBrush"));
        _article.Children.Add(line);
        var contact = new WrapPanel();
        contact.Children.Add(new TextBlock {
            Text = ObreVia.Resources.Strings.Help_StillQuestion, Classes = { "secondary" },
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        contact.Children.Add(AboutWindow.Link(ObreVia.Resources.Strings.Help_ContactSupport,
                                              () => Document.LinkOpener.Open(new Uri(SupportAddress)),
                                              HorizontalAlignment.Left));
        _article.Children.Add(contact);

        // Setting the offset to (0, 0) scrolls back to the top, so a new article does not open at
        // the old one's scroll position.
        _scroller.Offset = default;
    }

    /// <summary>
    /// Turns one content block into a control by its kind. Each kind ends with the same 14-unit
    /// bottom margin, so blocks are spaced evenly.
    /// </summary>
    static Control Render(HelpTopic.Block block) {
        switch (block) {
        case HelpTopic.Paragraph paragraph:
            return Rich(HelpTopic.Text(paragraph.Key), new Thickness(0, 0, 0, 14));

        case HelpTopic.Points points: {
            var list = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Each point becomes a row with an accent-coloured dot docked left and the text
            // filling the rest.
            foreach (string key in points.Keys) {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var bullet = new Avalonia.Controls.Shapes.Ellipse {
                    Width = 6, Height = 6, Margin = new Thickness(4, 8, 12, 0),
                    VerticalAlignment = VerticalAlignment.Top };
                bullet.Bind(Avalonia.Controls.Shapes.Shape.FillProperty,
                    bullet.GetResourceObservable("SystemAccentColor",
                          color => (IBrush?)(color is Color c ? new SolidColorBrush(c) : null)));
                DockPanel.SetDock(bullet, Dock.Left);
                row.Children.Add(bullet);
                // No margin: the bullet's own space already sets the text back.
                row.Children.Add(Rich(HelpTopic.Text(key), new Thickness(0)));
                list.Children.Add(row);
            }
            return list;
        }

        case HelpTopic.Steps steps: {
            var list = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // The badge shows step + 1, so the first key is numbered 1, and each number is
            // formatted in the current culture.
            for (int step = 0; step < steps.Keys.Length; step++) {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
                var badge = new Border {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock {
                        Text = (step + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), FontWeight = FontWeight.Bold, FontSize = 13,
                        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }};
                badge.Bind(Border.BackgroundProperty,
                    badge.GetResourceObservable("SystemAccentColor",
                         color => (IBrush?)(color is Color c ? new SolidColorBrush(c) : null)));
                DockPanel.SetDock(badge, Dock.Left);
                row.Children.Add(badge);
                // The 2-unit top margin brings the first text line level with the number in the
                // 24-high badge.
                row.Children.Add(Rich(HelpTopic.Text(steps.Keys[step]), new Thickness(0, 2, 0, 0)));
                list.Children.Add(row);
            }
            return list;
        }

        case HelpTopic.Shortcuts shortcuts: {
            // The shortcut text goes in an auto-width column, so all descriptions start at one
            // indent set by the widest shortcut.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // Each item takes one auto-height row. Item1 is shown as it stands in monospace, while
            // Item2 is a text key looked up through HelpTopic.Text.
            for (int i = 0; i < shortcuts.Items.Length; i++) {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var left = new TextBlock {
                    Text = shortcuts.Items[i].Item1, Margin = new Thickness(0, 0, 28, 10),
                    FontFamily = new FontFamily("monospace"), Classes = { "secondary" } };
                Grid.SetRow(left, i); grid.Children.Add(left);
                var right = new TextBlock {
                    Text = HelpTopic.Text(shortcuts.Items[i].Item2), Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(right, i); Grid.SetColumn(right, 1); grid.Children.Add(right);
            }
            return grid;
        }

        case HelpTopic.Link link: {
            var button = AboutWindow.Link(HelpTopic.Text(link.Key),
                                          () => Document.LinkOpener.Open(new Uri(link.Url)),
                                          HorizontalAlignment.Left);
            button.Margin = new Thickness(0, 0, 0, 14);
            return button;
        }

        // A block of any other kind renders as an empty text block instead of failing.
        default:
            return new TextBlock();
        }
    }

    /// <summary>Lines with a **run** set in bold.</summary>
    static SelectableTextBlock Rich(string text, Thickness margin) {
        var block = new SelectableTextBlock {
            TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 22, Margin = margin };
        // Splitting on the markers makes every odd index the text between a pair of them. "Press
        // **Ctrl+O** to open" gives "Press ", "Ctrl+O" and " to open", so only "Ctrl+O" is bold.
        string[] parts = text.Split("**");
        for (int i = 0; i < parts.Length; i++) {
            // Empty parts are skipped but still counted. "**Bold** start" gives "", "Bold" and "
            // start", so "Bold" keeps its odd index and stays bold.
            if (parts[i].Length == 0) continue;
            var run = new Avalonia.Controls.Documents.Run(parts[i]);
            if (i % 2 == 1) run.FontWeight = FontWeight.SemiBold;
            block.Inlines!.Add(run);
        }
        return block;
    }
}
