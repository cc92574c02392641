/*
 * Shows a modal dialog for editing a stamp's multi-line text and hands the edited text back. Ask
 * builds the window, shows it over the owner through Modal.ShowDialog and then reads _result. Only
 * the Change button sets _result, and it closes the window straight after.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Viewer;

/// <summary>
/// Asks what a text stamp should say.
/// </summary>
public sealed class EditTextWindow : Window
{
    private readonly TextBox _text;
    /// <summary>
    /// This is left null by Cancel, by Escape (through IsCancel) or by closing the window, which is
    /// how Ask reports a cancel.
    /// </summary>
    private string? _result;

    /// <summary>
    /// The text to place, with line endings normalised, or null when the user cancelled.
    /// </summary>
    public static string? Ask(Window owner, string text)
    {
        var window = new EditTextWindow(text);
        Modal.ShowDialog(window, owner);
        return window._result;
    }

    private EditTextWindow(string text)
    {
        _text = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Width = 420,
            Height = 150,
            Margin = new Thickness(0, 12, 0, 0),
        };

        Title = Strings.Tool_EditText;

        // Sized to its content and centred on the window that asked.
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The box has a fixed 420 by 150 size, so longer text scrolls vertically instead of
        // growing the dialog.
        ScrollViewer.SetVerticalScrollBarVisibility(_text, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var body = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
            Children =
            {
                new TextBlock
                {
                    Text = Strings.EditText_WindowPrompt,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                    FontSize = 14,
                },
            },
        };

        _text.Text = text;
        Avalonia.Automation.AutomationProperties.SetName(_text, Strings.Tool_EditText);
        body.Children.Add(_text);

        var change = new Button
        {
            Content = Strings.EditText_Change,
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Classes = { "accent" },
        };
        // CRLF is turned into LF, so "a\r\nb" becomes "a\nb". A null Text becomes an empty string,
        // so a confirmed edit never gives null.
        change.Click += (_, _) => { _result = (_text.Text ?? "").Replace("\r\n", "\n"); Close(); };
        var cancel = new Button
        {
            Content = Strings.Common_Cancel,
            MinWidth = 96,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        cancel.Click += (_, _) => Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,

            Children = { change, cancel },
        };

        var footer = new Border
        {
            Child = buttons,
            Padding = new Thickness(24, 16, 24, 16),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        // The brushes are looked up by resource key and follow any later change to those
        // resources.
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("PdfBarBrush"));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("PdfDividerBrush"));
        DockPanel.SetDock(footer, Dock.Bottom);

        // The footer must come before the body. DockPanel fills its remaining space with its last
        // child, so the body takes what the bottom-docked footer leaves.
        Content = new DockPanel
        {
            Children = { footer, body },
        };

        // Focus in before the first key, with the caret at the end of the text.
        Opened += (_, _) => { _text.Focus(); _text.CaretIndex = _text.Text?.Length ?? 0; };
    }
}
