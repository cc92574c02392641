// Stand-in for the BelsaRel.SettingsKit library, which no registry serves: only what ObreVia calls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

/// <summary>How a button stands out: Primary takes the accent.</summary>
public enum SettingsButtonKind
{
    Normal,
    Primary,
}

/// <summary>The colour of a line of text.</summary>
public enum SettingsTone
{
    Muted,
}

/// <summary>The building blocks of a settings page: groups of rows on a card, with their controls.</summary>
public static class SettingsUi
{
    /// <summary>A page: its groups and notes one under another; null parts are left out.</summary>
    public static StackPanel Page(params Control?[] parts)
    {
        StackPanel page = new() { Spacing = 22 };
        foreach (Control? part in parts)
            if (part is not null) page.Children.Add(part);
        return page;
    }

    /// <summary>A titled card of rows, with lines of small print under it.</summary>
    public static SettingsGroup Group(string? title, IReadOnlyList<Control> rows, params string[] footer)
    {
        SettingsGroup group = new() { Spacing = 6 };
        if (!string.IsNullOrEmpty(title))
            group.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 0) });
        StackPanel inside = new() { Spacing = 2, Margin = new Thickness(16, 6) };
        foreach (Control row in rows) inside.Children.Add(row);
        Border card = new() { Child = inside, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        SettingsColors.Bind(card, Border.BackgroundProperty, SettingsColors.Surface);
        SettingsColors.Bind(card, Border.BorderBrushProperty, SettingsColors.Border);
        group.Children.Add(card);
        foreach (string line in footer)
        {
            TextBlock note = Note(line, SettingsTone.Muted);
            note.Margin = new Thickness(2, 0);
            group.Children.Add(note);
        }
        return group;
    }

    /// <summary>
    /// A label with a smaller line under it, and the controls at the right. Without label and
    /// line the controls take the row from the left. Null controls are left out.
    /// </summary>
    public static SettingsRow Row(string? label, string? sub, params Control?[] controls)
    {
        SettingsRow row = new(label, sub);
        StackPanel right = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (Control? control in controls)
            if (control is not null) right.Children.Add(control);
        if (label is null && sub is null)
            Grid.SetColumnSpan(right, 2);
        else
        {
            StackPanel text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            text.Children.Add(row.Label);
            text.Children.Add(row.Sub);
            row.Children.Add(text);
            Grid.SetColumn(right, 1);
        }
        row.Children.Add(right);
        return row;
    }

    /// <summary>An on/off switch; <paramref name="changed"/> hears every later change.</summary>
    public static ToggleSwitch Switch(bool on, Action<bool>? changed = null)
    {
        ToggleSwitch toggle = new() { IsChecked = on, OnContent = null, OffContent = null, MinWidth = 0 };
        toggle.IsCheckedChanged += (_, _) => changed?.Invoke(toggle.IsChecked == true);
        return toggle;
    }

    public static SettingsButton Button(string text, Action? click, SettingsButtonKind kind, bool enabled)
    {
        SettingsButton button = new() { Text = text, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
        if (kind == SettingsButtonKind.Primary) button.Classes.Add("accent");
        button.Click += (_, _) => click?.Invoke();
        return button;
    }

    /// <summary>Buttons side by side.</summary>
    public static StackPanel Buttons(params Control[] buttons)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (Control button in buttons) panel.Children.Add(button);
        return panel;
    }

    /// <summary>Wrapping small print.</summary>
    public static TextBlock Note(string text, SettingsTone tone)
    {
        TextBlock note = Value(text, tone);
        note.TextWrapping = TextWrapping.Wrap;
        return note;
    }

    /// <summary>A value shown in a row, in one line.</summary>
    public static TextBlock Value(string text, SettingsTone tone)
    {
        TextBlock value = new() { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (tone == SettingsTone.Muted)
        {
            value.FontSize = 12;
            SettingsColors.Bind(value, TextBlock.ForegroundProperty, SettingsColors.Muted);
        }
        return value;
    }

    /// <summary>A path or id to read and select, not to edit.</summary>
    public static SettingsPathBox PathBox(string text) => new(text);

    /// <summary>Shows a line only while it has text, so a row can fill it in later.</summary>
    internal static TextBlock Line(string? text, double size, bool muted)
    {
        TextBlock line = new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, IsVisible = !string.IsNullOrEmpty(text) };
        if (muted) SettingsColors.Bind(line, TextBlock.ForegroundProperty, SettingsColors.Muted);
        line.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) line.IsVisible = !string.IsNullOrEmpty(line.Text);
        };
        return line;
    }
}

/// <summary>A row of a group; <see cref="Label"/> and <see cref="Sub"/> may be filled in later.</summary>
public sealed class SettingsRow : Grid
{
    internal SettingsRow(string? label, string? sub)
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        MinHeight = 44;
        Margin = new Thickness(0, 4);
        Label = SettingsUi.Line(label, 14, muted: false);
        Sub = SettingsUi.Line(sub, 12, muted: true);
    }

    public TextBlock Label { get; }
    public TextBlock Sub { get; }
}

/// <summary>A card of rows with its title and small print.</summary>
public sealed class SettingsGroup : StackPanel;

/// <summary>A button whose text can change.</summary>
public sealed class SettingsButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);

    public string Text
    {
        get => Content as string ?? "";
        set => Content = value;
    }
}

/// <summary>A read-only box showing a path or id, selectable for copying.</summary>
public sealed class SettingsPathBox : Border
{
    internal SettingsPathBox(string text)
    {
        Text = new TextBox { Text = text, IsReadOnly = true, Width = 260, FontFamily = new FontFamily("monospace"), VerticalAlignment = VerticalAlignment.Center };
        Child = Text;
    }

    /// <summary>The box itself.</summary>
    public TextBox Text { get; }
}
