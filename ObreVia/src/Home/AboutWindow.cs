/*
 * Builds two small windows, About and acknowledgements, each kept in a static field while open so
 * that a second request activates it instead of opening a copy. Both go through Open, which makes
 * a fixed-width window that fits its height to the content, hands the window to a content builder,
 * then tracks and shows it. Each builder wraps its body with WithClose, which docks a Close bar at
 * the bottom. The About body opens its links through LinkOpener and opens the acknowledgements or
 * the review window with the About window as their owner.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using BelsaRel.SettingsKit;
using ObreVia.Document;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Home;

/// <summary>
/// The About window: the app's name, version and notes, its links (website, privacy policy,
/// support, acknowledgements, review), and the acknowledgements window that names the open-source
/// projects the app is built on. Each opens once; asking again brings it forward.
/// </summary>
public static class AboutWindow
{
    /// <summary>An open-source project the app is built on, or uses when it is installed.</summary>
    private sealed record Project(string Name, string License, string Url);

    /// <summary>
    /// The acknowledgements show these in this order, one row each: the name as a link to the
    /// address, with the licence beneath it.
    /// </summary>
    private static readonly Project[] Projects =
    [
        new(".NET", "MIT", "https://dotnet.microsoft.com/"),
        new("Avalonia", "MIT", "https://avaloniaui.net/"),
        new("SkiaSharp, HarfBuzzSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        new("PDFium", "BSD-3-Clause, Apache-2.0", "https://pdfium.googlesource.com/pdfium/"),
        new("PDFium binaries", "MIT", "https://github.com/bblanchon/pdfium-binaries"),
        new("Tmds.DBus", "MIT", "https://github.com/tmds/Tmds.DBus"),
        new("Pkcs11Interop", "Apache-2.0", "https://github.com/Pkcs11Interop/Pkcs11Interop"),
        new("Fluent UI System Icons", "MIT", "https://github.com/microsoft/fluentui-system-icons"),
        new("Liberation Fonts", "SIL Open Font License 1.1", "https://github.com/liberationfonts/liberation-fonts"),
        new("Tesseract OCR", "Apache-2.0", "https://github.com/tesseract-ocr/tesseract"),
    ];

    /// <summary>
    /// Non-null only while its window is open: the Show method sets it and the window's Closed
    /// handler clears it, so the call after a close builds a new window.
    /// </summary>
    private static Window? s_about;
    private static Window? s_acknowledgements;

    /// <summary>Opens the About window, or brings the open one forward.</summary>
    public static void ShowSingle(Window? owner)
    {
        if (s_about is { } open) { AppWindows.Activate(open); return; }
        // Underscores are stripped from the menu text before it becomes the title, so for example
        // "_About" would read "About".
        s_about = Open(Strings.Help_About.Replace("_", ""), AboutContent, owner);
        s_about.Closed += (_, _) => s_about = null;
    }

    /// <summary>Opens the acknowledgements, or brings them forward.</summary>
    public static void ShowAcknowledgements(Window? owner)
    {
        if (s_acknowledgements is { } open) { AppWindows.Activate(open); return; }
        s_acknowledgements = Open(Strings.About_Acknowledgements, AcknowledgementsContent, owner);
        s_acknowledgements.Closed += (_, _) => s_acknowledgements = null;
    }

    /// <summary>A button that looks like a link, in the accent colour.</summary>
    public static Control Link(string text, Action click, HorizontalAlignment alignment)
    {
        // A flat button with no padding, border or background, so only the accent-coloured text
        // shows, with a hand cursor; the caller sets the alignment, because the About links are
        // centred and the acknowledgement names sit on the left.
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = AppTheme.AccentBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = alignment,
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static Window Open(string title, Func<Window, Control> content, Window? owner)
    {
        // The width is fixed at 480 and the height follows the content. The window centres on the
        // owner only when the owner is visible, and otherwise on the screen, matching whether Show
        // gets the owner below.
        var window = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            CanMinimize = false,
            CanMaximize = false,
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        AppIcons.Apply(window);
        // The builder gets the window itself so that its buttons can close it or use it as the
        // owner of further windows.
        window.Content = content(window);
        // Escape closes the window from wherever focus is.
        window.KeyDown += (_, e) => { if (e.Key == Key.Escape) window.Close(); };
        AppWindows.Track(window);
        if (owner is { IsVisible: true }) window.Show(owner);
        else window.Show();
        AppWindows.Activate(window);
        return window;
    }

    private static Control AboutContent(Window window)
    {
        // Passed with each path to SettingsWindow.Web to build the website and privacy addresses.
        var language = ReviewClient.Language();
        var column = new StackPanel { Margin = new Thickness(28, 26, 28, 22) };
        var logo = AppIcons.LogoImage(96);
        logo.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(logo);
        column.Children.Add(new TextBlock
        {
            Text = Strings.App_Name, FontSize = 24, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 2),
        });
        column.Children.Add(new SelectableTextBlock
        {
            Text = string.Format(Strings.About_Version, AppInfo.Version),
            HorizontalAlignment = HorizontalAlignment.Center, Classes = { "secondary" },
        });
        column.Children.Add(Note(Strings.Start_Subtitle, top: 14, center: true));
        column.Children.Add(Note(Strings.About_PrivacyNote, top: 16));
        column.Children.Add(Note(Strings.About_MadeIn + " " + Strings.About_PdfEngine, top: 8));
        column.Children.Add(Note(Strings.About_FreeSoftware, top: 8));

        var links = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        // A local helper gives every link the same spacing before adding it, so the WrapPanel
        // wraps them evenly when they don't fit on one line.
        void Add(Control link) { link.Margin = new Thickness(8, 4); links.Children.Add(link); }
        Add(Link(Strings.About_Website, () => LinkOpener.Open(new Uri(SettingsWindow.Web("", language))), HorizontalAlignment.Center));
        Add(Link(Strings.About_Privacy, () => LinkOpener.Open(new Uri(SettingsWindow.Web("privacy", language))), HorizontalAlignment.Center));
        Add(Link(Strings.About_SupportLink, () => LinkOpener.Open(new Uri(HelpWindow.SupportAddress)), HorizontalAlignment.Center));
        // The About window, not the caller's owner, becomes the owner of the acknowledgements, so
        // they centre over it.
        Add(Link(Strings.About_Acknowledgements, () => ShowAcknowledgements(window), HorizontalAlignment.Center));
        // The review link is added only when ReviewWindow.CanReview holds; otherwise the row has
        // one link fewer.
        if (ReviewWindow.CanReview)
            Add(Link(Strings.Review_Command, () => ReviewWindow.ShowSingle(window), HorizontalAlignment.Center));
        column.Children.Add(links);

        column.Children.Add(new TextBlock
        {
            Text = Strings.About_Copyright, FontSize = 12, Classes = { "tertiary" },
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0),
        });
        return WithClose(window, column);
    }

    private static Control AcknowledgementsContent(Window window)
    {
        var column = new StackPanel { Margin = new Thickness(28, 24, 28, 20) };
        column.Children.Add(new TextBlock { Text = Strings.About_Acknowledgements, Classes = { "title" }, FontSize = 20, FontWeight = FontWeight.SemiBold });
        column.Children.Add(Note(Strings.About_AcknowledgementsIntro, top: 8));
        foreach (var project in Projects)
        {
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Link builds a Button, so the cast that sets the weight holds; the tooltip shows the
            // address that the click opens.
            var open = Link(project.Name, () => LinkOpener.Open(new Uri(project.Url)), HorizontalAlignment.Left);
            ((Button)open).FontWeight = FontWeight.SemiBold;
            ToolTip.SetTip(open, project.Url);
            DockPanel.SetDock(open, Dock.Top);
            row.Children.Add(open);
            row.Children.Add(new TextBlock { Text = Strings.About_License + ": " + project.License, Classes = { "secondary" }, FontSize = 13 });
            column.Children.Add(row);
        }
        // SizeToContent.Height would let the window grow with the list; the scroll viewer caps the
        // body at 560, so a longer list scrolls instead.
        return WithClose(window, new ScrollViewer { Content = column, MaxHeight = 560 });
    }

    /// <summary>
    /// Only the top margin varies, so notes stack with the chosen gaps; the text wraps to the
    /// window width and is left-aligned unless center is set.
    /// </summary>
    private static TextBlock Note(string text, double top, bool center = false) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = center ? TextAlignment.Center : TextAlignment.Left,
        Margin = new Thickness(0, top, 0, 0),
        Classes = { "secondary" },
    };

    /// <summary>
    /// Returns a DockPanel with the Close bar docked at the bottom and the body filling the space
    /// that is left.
    /// </summary>
    private static Control WithClose(Window window, Control body)
    {
        // IsDefault and IsCancel let Enter and Escape press Close.
        var close = new Button
        {
            Content = Strings.Common_Close, MinWidth = 96, IsDefault = true, IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        close.Click += (_, _) => window.Close();
        var footer = new Border { Child = close, Padding = new Thickness(24, 14), BorderThickness = new Thickness(0, 1, 0, 0) };
        // Bound to resource observables rather than looked up once, so the bar's colours follow a
        // change of theme resource.
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("PdfBarBrush"));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("PdfDividerBrush"));
        var root = new DockPanel();
        // The footer is added before the body because DockPanel gives the last child the remaining
        // space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        return root;
    }
}
