using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObreVia.Create;
using ObreVia.Foundation;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Home;

/// <summary>
/// The start page, shown while no document is open: the ways to a document on the left, the
/// recent documents on the right, and the whole window a place to drop files.
/// </summary>
public sealed class StartWindow : Window
{
    /// <summary>At most one start page at a time; ShowSingle reuses it while it is open.</summary>
    private static StartWindow? s_shown;

    public static void ShowSingle()
    {
        if (s_shown == null)
        {
            s_shown = new();
            s_shown.Closed += (_, _) => s_shown = null;
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        AppWindows.Activate(s_shown);
    }

    /// <summary>Closes the page once a document has opened.</summary>
    public static void CloseIfShown() => s_shown?.Close();

    private readonly StackPanel _recent = new();
    private readonly Button _clear;

    internal StartWindow()
    {
        Title = Strings.App_Name;
        Width = 860;
        Height = 560;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The left column: the mark, and the four ways to a document.
        var actions = new StackPanel { Margin = new Thickness(24, 32, 24, 24) };
        var logo = AppIcons.LogoImage(64);
        logo.HorizontalAlignment = HorizontalAlignment.Left;
        actions.Children.Add(logo);
        actions.Children.Add(new TextBlock { Text = Strings.App_Name, Margin = new Thickness(0, 12, 0, 0), Classes = { "title" } });
        actions.Children.Add(new TextBlock
        {
            Text = Strings.Start_Subtitle,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 24),
            Classes = { "secondary" }
        });
        actions.Children.Add(ActionButton("\uF42F", Strings.Start_Open, () => DocumentOpener.OpenWithDialog(this)));
        actions.Children.Add(ActionButton("\uE4DC", Strings.Start_New, DocumentOpener.NewBlank));
        actions.Children.Add(ActionButton("\uE726", Strings.Start_FromPictures, () => DocumentOpener.NewFromPicturesWithDialog(this)));
        actions.Children.Add(ActionButton("\uE521", Strings.Start_Combine, () => DocumentOpener.CombineWithDialog(this)));

        var hint = new TextBlock
        {
            Text = Strings.Start_DropHint,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24, 0, 24, 20),
            Classes = { "tertiary" }
        };
        var left = new DockPanel { Width = 280 };
        DockPanel.SetDock(hint, Dock.Bottom);
        left.Children.Add(hint);
        left.Children.Add(actions);
        var sidebar = new Border { Child = left, BorderThickness = new Thickness(0, 0, 1, 0) };
        sidebar.Bind(Border.BackgroundProperty, sidebar.GetResourceObservable("PdfBarBrush"));
        sidebar.Bind(Border.BorderBrushProperty, sidebar.GetResourceObservable("PdfDividerBrush"));

        // The right side: the recent documents under a heading with the button that clears them.
        _clear = new Button { Content = Strings.Start_ClearRecents, VerticalAlignment = VerticalAlignment.Center };
        _clear.Click += (_, _) =>
        {
            RecentDocuments.Clear();
            Fill();
        };
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(_clear, Dock.Right);
        heading.Children.Add(_clear);
        heading.Children.Add(new TextBlock { Text = Strings.Start_Recent, VerticalAlignment = VerticalAlignment.Center, Classes = { "subtitle" } });

        var right = new DockPanel { Margin = new Thickness(28, 32, 28, 20) };
        DockPanel.SetDock(heading, Dock.Top);
        right.Children.Add(heading);
        right.Children.Add(new ScrollViewer { Content = _recent });

        var root = new DockPanel();
        DockPanel.SetDock(sidebar, Dock.Left);
        root.Children.Add(sidebar);
        root.Children.Add(right);
        Content = root;

        // Files dropped anywhere on the page open as if picked.
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (e.DataTransfer.TryGetFiles() is not { Length: > 0 } items) return;
            var files = items.Select(item => item.TryGetLocalPath()).OfType<string>().ToArray();
            if (files.Length == 0) return;
            e.Handled = true;
            // Posted so the drop finishes before a document window takes over and this page closes.
            Dispatcher.UIThread.Post(() => DocumentOpener.Open(files));
        });

        Fill();
    }

    /// <summary>The recent list, built again after each change made here.</summary>
    private void Fill()
    {
        _recent.Children.Clear();
        var items = RecentDocuments.Paths.Select(Item).ToList();
        _clear.IsEnabled = items.Count > 0;

        if (items.Count == 0)
        {
            _recent.Children.Add(new TextBlock { Text = Strings.Start_NoRecents, Classes = { "secondary" } });
            return;
        }
        foreach (var item in items)
            _recent.Children.Add(Row(item));
    }

    /// <summary>One recent document: a button that opens it, and one that takes it off the list.</summary>
    private Control Row(RecentItem item)
    {
        var remove = new Button { Content = "\uF36A", VerticalAlignment = VerticalAlignment.Center, Classes = { "glyph" } };
        ToolTip.SetTip(remove, Strings.Start_RemoveTooltip);
        remove.Click += (_, _) => Remove(item.Path);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = item.Folder, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "secondary" } });

        var content = new DockPanel();
        Control picture = item.Thumbnail is { } thumbnail
            ? new Image { Source = thumbnail, Width = 36, Height = 44 }
            : new TextBlock { Text = "\uF379", FontFamily = Icons.Regular, FontSize = 28, Width = 36, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(picture, Dock.Left);
        content.Children.Add(picture);
        content.Children.Add(text);

        var open = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6),
            CornerRadius = new CornerRadius(6)
        };
        ToolTip.SetTip(open, item.Path);
        // Posted as the File menu's recent items are, so the click finishes before the page closes.
        open.Click += (_, _) => Dispatcher.UIThread.Post(() => DocumentOpener.Open([item.Path]));
        var removeItem = new MenuItem { Header = Strings.Start_Remove };
        removeItem.Click += (_, _) => Remove(item.Path);
        open.ContextMenu = new ContextMenu { Items = { removeItem } };

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        row.Children.Add(open);
        return row;
    }

    private void Remove(string path)
    {
        RecentDocuments.Remove(path);
        Fill();
    }

    /// <summary>A recent path as the list shows it, with the preview the desktop keeps of it, if any.</summary>
    private static RecentItem Item(string path) =>
        new(path, Path.GetFileName(path), Path.GetDirectoryName(path) ?? "", Thumbnail(path));

    /// <summary>
    /// The file manager's preview from the shared thumbnail cache (freedesktop.org: the MD5 of the
    /// file's URI, under thumbnails/large or normal); null when there is none.
    /// </summary>
    private static Bitmap? Thumbnail(string path)
    {
        var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } home
            ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
        var name = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(new Uri(path).AbsoluteUri))) + ".png";
        foreach (var size in new[] { "large", "normal" })
        {
            var file = Path.Combine(cache, "thumbnails", size, name);
            if (!File.Exists(file)) continue;
            try
            {
                return new Bitmap(file);
            }
            catch (Exception)
            {
                // A broken preview is no preview.
            }
        }
        return null;
    }

    /// <summary>A button with a glyph before its text, as wide as the column.</summary>
    private static Button ActionButton(string glyph, string text, Action action)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = Icons.Regular, FontSize = 20, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        button.Click += (_, _) => action();
        return button;
    }
}
