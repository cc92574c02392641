/*
 * Builds the first-run guide: a fixed-width window of three numbered step cards and a row of two
 * buttons. ShowSingle keeps at most one guide open through a static field, clears that field when
 * the window closes, and marks the welcome as seen at that point. The step 1 and step 3 buttons
 * and the sample button close the guide before opening the next thing, so the guide never stays on
 * top of what it launched. Step builds each card, and the Button helper turns a label and an
 * action into a centred button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreVia.Create;
using ObreVia.Foundation;
using ObreVia.Sign;
using Strings = ObreVia.Resources.Strings;

namespace ObreVia.Home;

/// <summary>The three steps shown to a new user, each with the thing to press.</summary>
public sealed class WelcomeWindow : Window
{
    /// <summary>
    /// The guide that is open now, or null; only ShowSingle sets it and only the Closed handler
    /// clears it.
    /// </summary>
    private static WelcomeWindow? s_shown;

    /// <summary>
    /// A call while the guide is already open creates nothing new and only passes the existing
    /// window to Activate.
    /// </summary>
    public static void ShowSingle()
    {
        if (s_shown == null)
        {
            s_shown = new();
            s_shown.Closed += (_, _) =>
            {
                // Every way of closing the guide runs this, including the title bar, so
                // WelcomeSeen becomes true even when no step is used.
                s_shown = null;
                Preferences.Shared.WelcomeSeen = true;
            };
            AppWindows.Track(s_shown);
            s_shown.Show();
        }
        AppWindows.Activate(s_shown);
    }

    internal WelcomeWindow()
    {
        Title = Strings.Help_WelcomeGuide;
        // The width stays fixed at 620 and the height follows the stack, so wrapped step text
        // makes the window taller rather than wider.
        SizeToContent = SizeToContent.Height;
        Width = 620;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new StackPanel { Margin = new Thickness(28, 30, 28, 26) };
        var logo = AppIcons.LogoImage(84);
        logo.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(logo);
        stack.Children.Add(new TextBlock
        {
            Text = Strings.Welcome_Title,
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = Strings.Welcome_Subtitle,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 22),
            Classes = { "secondary" }
        });

        stack.Children.Add(Step(1, Strings.Welcome_Step1Title, Strings.Welcome_Step1,
            Button(Strings.Welcome_Open, () =>
            {
                // The newest window may be this guide itself, which is about to close.
                var anchor = AppWindows.Latest is { } latest && latest != this ? latest : null;
                // The anchor is taken before Close; when the guide itself was the newest window,
                // the dialog falls back to whatever AppWindows.Latest reports after closing.
                Close();
                DocumentOpener.OpenWithDialog(anchor ?? AppWindows.Latest);
            })));

        // Step 2 shows a glyph from the icon font instead of a button, because that step has
        // nothing to press here.
        var wand = new TextBlock
        {
            Text = "\uF47D",
            FontFamily = Icons.Regular,
            FontSize = 22,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Bound to the SystemAccentColor resource, so the glyph follows accent changes; a resource
        // that is not a Color gives a null brush.
        wand.Bind(TextBlock.ForegroundProperty, wand.GetResourceObservable(
            "SystemAccentColor", color => color is Color c ? new SolidColorBrush(c) : null));
        stack.Children.Add(Step(2, Strings.Welcome_Step2Title, Strings.Welcome_Step2, wand));

        stack.Children.Add(Step(3, Strings.Welcome_Step3Title, Strings.Welcome_Step3,
            Button(Strings.Welcome_CreateSignature, () =>
            {
                Close();
                // Latest is read only after Close, unlike step 1, which captures its anchor first.
                SignaturePadWindow.Ask(AppWindows.Latest, Signature.Kind.Signature);
            })));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 22, 0, 0)
        };
        var sample = Button(Strings.Welcome_TrySample, () =>
        {
            Close();
            SampleDocument.Open();
        });
        sample.MinWidth = 140;
        buttons.Children.Add(sample);
        // "Get started" only closes the guide; IsDefault lets Enter press it.
        var start = Button(Strings.Welcome_GetStarted, Close);
        start.MinWidth = 140;
        start.IsDefault = true;
        start.Margin = new Thickness(12, 0, 0, 0);
        start.Classes.Add("accent");
        buttons.Children.Add(start);
        stack.Children.Add(buttons);

        Content = stack;
    }

    private static Button Button(string text, Action action)
    {
        var button = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(14, 6) };
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>One numbered card: a badge, what to do, and the control that does it.</summary>
    private static Border Step(int number, string title, string detail, Control accessory)
    {
        // The badge docks left and the accessory docks right; the text is added last, so it fills
        // the space between them and wraps there.
        var row = new DockPanel();
        var badge = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Bound to SystemAccentColor for the same reason as the step 2 glyph.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable(
            "SystemAccentColor", color => color is Color c ? new SolidColorBrush(c) : null));
        badge.Child = new TextBlock
        {
            Text = number.ToString(System.Globalization.CultureInfo.CurrentCulture),
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);

        // This replaces any margin the caller set on the accessory.
        accessory.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(accessory, Dock.Right);
        row.Children.Add(accessory);

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = detail,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Classes = { "secondary" }
        });
        row.Children.Add(text);

        var card = new Border
        {
            Child = row,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1)
        };
        // The card colours come from the PdfCardBrush and PdfCardStrokeBrush resources and are
        // bound, so they update when those resources change.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("PdfCardBrush"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("PdfCardStrokeBrush"));
        return card;
    }
}
