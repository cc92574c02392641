/*
 * Shows a modal window asking whether to apply pending redactions and save, and returns a
 * three-way answer. Ask either hands the signed flag to the test hook or builds the dialog, shows
 * it modally through Modal.ShowDialog and then reads the result that Choose stored before closing.
 * The constructor lays out a bottom footer of buttons under a body made of an icon and a column of
 * texts, and shows the signed warning only when signed is true. Cancel yields null, while Apply
 * yields the check box state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// Confirmation dialog shown before the pending redactions are applied and saved.
/// The user may also choose to remove hidden information.
/// </summary>
public sealed class RedactionDialog : Window
{
    /// <summary>
    /// Test seam: when set, <see cref="Ask"/> returns this answer without opening a window.
    /// </summary>
    internal static Func<bool, bool?>? AnswerForTests = null;

    /// <summary>
    /// Null when cancelled; otherwise whether "remove hidden information" was ticked.
    /// </summary>
    public static bool? Ask(Window owner, bool signed)
    {
        // The hook is read once into a local, so the test and the call use the same delegate.
        var answer = AnswerForTests;
        if (answer != null)
        {
            return answer(signed);
        }

        var dialog = new RedactionDialog(signed);
        Modal.ShowDialog(dialog, owner);
        // The field starts as null and only Choose sets it, so closing the window any other way
        // counts as a cancel.
        return dialog._result;
    }
    private bool? _result;
    internal Avalonia.Controls.TextBlock SignedWarning { get; }
    internal Avalonia.Controls.CheckBox HiddenInformation { get; }
    internal Avalonia.Controls.Button ApplyButton { get; }

    internal RedactionDialog(bool signed)
    {
        // These three controls are kept as properties so they can still be reached after the
        // layout is built.
        SignedWarning = new TextBlock
        {
            Text = ObreVia.Resources.Strings.Redact_SignedWarning,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            FontWeight = FontWeight.DemiBold,
            Foreground = AppTheme.CautionBrush
        };

        HiddenInformation = new CheckBox
        {
            Content = ObreVia.Resources.Strings.Redact_RemoveHiddenInformation,
            Margin = new Thickness(0, 14, 0, 0)
        };

        ApplyButton = new Button
        {
            Content = ObreVia.Resources.Strings.Redact_ApplyAndSave,
            MinWidth = 96,
            IsDefault = true,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Classes = { "accent" }
        };

        Title = "PDF";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 440,
            MinWidth = 300,
            Children =
            {
                new TextBlock { Text = ObreVia.Resources.Strings.Redact_ApplyTitle, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = ObreVia.Resources.Strings.Redact_ApplyWarning, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) },
                SignedWarning,
                HiddenInformation,
                new TextBlock { Text = ObreVia.Resources.Strings.Redact_OriginalStays, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), Classes = { "secondary" } }
            }
        };
        // A hidden TextBlock takes no space in the StackPanel, so unsigned documents show no gap
        // where the warning would be.
        SignedWarning.IsVisible = signed;
        // Wrap the check box label so a long sentence does not widen the dialog.
        HiddenInformation.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // Wrapping applies only while Content is still a plain string; any other content is left
        // unchanged.
        if (HiddenInformation.Content is string hidden)
        {
            HiddenInformation.Content = new TextBlock { Text = hidden, TextWrapping = TextWrapping.Wrap };
        }

        var icon = new TextBlock
        {
            Text = "\uF882",
            FontFamily = Icons.FilledFont,
            FontSize = 28,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 16, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x9D, 0x5D, 0))
        };

        // Apply is IsDefault, so Enter also triggers it, and Cancel is IsCancel, so Escape reaches
        // Choose(false) and gives null.
        ApplyButton.Click += (_, _) => Choose(true);
        var cancel = new Button { Content = ObreVia.Resources.Strings.Common_Cancel, MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Choose(false);

        var buttonBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ApplyButton, cancel }
        };

        var footer = new Border
        {
            Child = buttonBar,
            Padding = new Thickness(24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
        };
        // The footer is docked to the bottom and the body comes last in the DockPanel, so the body
        // fills the space that remains.
        DockPanel.SetDock(footer, Dock.Bottom);

        var body = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 22),
            Children = { icon, texts }
        };

        Content = new DockPanel { Children = { footer, body } };
    }

    /// <summary>
    /// When Apply is pressed with the box ticked, the result is true; when the box is unticked or
    /// indeterminate, GetValueOrDefault gives false. When Cancel is pressed, the result is null
    /// whatever the box shows.
    /// </summary>
    internal void Choose(bool apply) { _result = apply ? HiddenInformation.IsChecked.GetValueOrDefault() : null; Close(); }
    /// <summary>
    /// Result gives the same value that Ask returns after the window closes.
    /// </summary>
    internal bool? Result => _result;
}
