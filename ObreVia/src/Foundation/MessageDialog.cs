using Avalonia.Layout;
using Avalonia.Threading;

using ObreVia.Resources;

namespace ObreVia.Foundation;

/// <summary>
/// The app's message boxes: <see cref="Show"/> tells something and returns at once; <see cref="Ask"/>
/// asks a question and returns the button chosen once the dialog has closed.
/// </summary>
public static class MessageDialog
{
    /// <summary>Shows <paramref name="text"/> (bold) and <paramref name="detail"/> with an OK button.</summary>
    public static void Show(Window? owner, string text, string? detail, MessageBoxImage image)
    {
        var dialog = new MessageWindow(text, detail, [Strings.Common_OK], 0, 0, image);
        owner = Usable(owner);
        if (owner is not null) _ = dialog.ShowDialog(owner);
        else dialog.Show();
    }

    /// <summary>
    /// Asks a question with <paramref name="buttons"/>, left to right. <paramref name="preferred"/>
    /// is the button Enter chooses, which for a destructive question is the safe one;
    /// <paramref name="cancel"/> is the button Escape or closing the window chooses.
    /// </summary>
    /// <returns>The index of the button chosen.</returns>
    public static int Ask(Window? owner, string title, string? detail, string[] buttons, int preferred, int cancel, MessageBoxImage image)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(() => Ask(owner, title, detail, buttons, preferred, cancel, image));
        var dialog = new MessageWindow(title, detail, buttons, preferred, cancel, image);
        owner = Usable(owner);
        if (owner is not null)
        {
            Modal.ShowDialog(dialog, owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            Modal.Wait(closed.Task);
        }
        return dialog.Answer;
    }

    /// <summary>A dialog needs a visible owner; without one it opens on its own.</summary>
    internal static Window? Usable(Window? owner) =>
        owner is { IsVisible: true } ? owner : AppWindows.Latest is { IsVisible: true } latest ? latest : null;

    /// <summary>The glyph of the filled icon font for each kind of message, and its colour.</summary>
    internal static (string Glyph, IBrush Brush)? Symbol(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Information => ("\uF4AB", AppTheme.AccentBrush),
        MessageBoxImage.Question => ("\uF648", AppTheme.AccentBrush),
        MessageBoxImage.Warning => ("\uF882", AppTheme.CautionBrush),
        MessageBoxImage.Error => ("\uF3F1", AppTheme.CriticalBrush),
        _ => null,
    };

    /// <summary>
    /// The frame every dialog of the app shares: a glyph, the content beside it, and the buttons in a
    /// footer. <paramref name="buttons"/> are placed right-aligned, in order.
    /// </summary>
    internal static Control Frame(MessageBoxImage image, Control content, IEnumerable<Button> buttons)
    {
        var body = new DockPanel { Margin = new Thickness(24, 22, 24, 20) };
        if (Symbol(image) is { } symbol)
        {
            var glyph = new TextBlock
            {
                Text = symbol.Glyph,
                FontFamily = Icons.FilledFont,
                FontSize = 28,
                Foreground = symbol.Brush,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 16, 0),
            };
            DockPanel.SetDock(glyph, Dock.Left);
            body.Children.Add(glyph);
        }
        body.Children.Add(content);

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        foreach (Button button in buttons) bar.Children.Add(button);
        var footer = new Border
        {
            Child = bar,
            Padding = new Thickness(24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        return new DockPanel { Children = { footer, body } };
    }

    /// <summary>Dialog window settings shared by the app's dialogs.</summary>
    internal static void Dress(Window window)
    {
        window.Title = AppInfo.WindowName;
        window.SizeToContent = SizeToContent.WidthAndHeight;
        window.CanResize = false;
        window.CanMinimize = false;
        window.CanMaximize = false;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private sealed class MessageWindow : Window
    {
        public int Answer { get; private set; }

        public MessageWindow(string text, string? detail, string[] buttons, int preferred, int cancel, MessageBoxImage image)
        {
            Answer = cancel;
            Dress(this);
            var texts = new StackPanel { MaxWidth = 440, MinWidth = 300, VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeight.SemiBold });
            if (!string.IsNullOrEmpty(detail))
                texts.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

            var choices = buttons.Select((label, index) =>
            {
                var button = new Button
                {
                    Content = label,
                    MinWidth = 96,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    IsDefault = index == preferred,
                    IsCancel = index == cancel,
                };
                if (index == preferred) button.Classes.Add("accent");
                button.Click += (_, _) =>
                {
                    Answer = index;
                    Close();
                };
                return button;
            }).ToList();
            Content = Frame(image, texts, choices);
            if (preferred >= 0 && preferred < choices.Count)
                Opened += (_, _) => choices[preferred].Focus();
        }
    }
}
