using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Home;

/// <summary>
/// Shows an update being downloaded and installed. Cancel (or closing the window) stops the
/// download; once the package manager runs, it can no longer be stopped from here.
/// </summary>
public sealed class UpdateProgressWindow : Window
{
    private readonly Action _cancel;
    private readonly TextBlock _text;
    private readonly ProgressBar _bar;
    private readonly Button _stop;
    private bool _quiet;
    private bool _installing;

    public UpdateProgressWindow(Action cancel)
    {
        _cancel = cancel;
        Title = Strings.Update_ProgressTitle;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIcons.Apply(this);

        var column = new StackPanel { Margin = new Thickness(24, 22, 24, 20), Spacing = 12 };
        column.Children.Add(_text = new TextBlock { Text = Strings.Update_Preparing, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        column.Children.Add(_bar = new ProgressBar { Minimum = 0, Maximum = 1, IsIndeterminate = true, Height = 6 });
        _stop = new Button
        {
            Content = Strings.Update_Cancel,
            MinWidth = 96,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _stop.Click += (_, _) => Close();
        column.Children.Add(_stop);
        Content = column;

        // Closed by the user while downloading: the download stops.
        Closing += (_, e) =>
        {
            if (_installing && !_quiet) e.Cancel = true;
        };
        Closed += (_, _) =>
        {
            if (!_quiet) _cancel();
        };
    }

    /// <summary>How much has come, from 0 to 1.</summary>
    public void ShowDownloading(double fraction)
    {
        _text.Text = Strings.Update_Downloading;
        _bar.IsIndeterminate = false;
        _bar.Value = Math.Clamp(fraction, 0, 1);
    }

    /// <summary>The package manager is at work; the window can no longer be cancelled.</summary>
    public void ShowInstalling()
    {
        _installing = true;
        _text.Text = Strings.Update_Installing;
        _bar.IsIndeterminate = true;
        _stop.IsEnabled = false;
    }

    /// <summary>Closes the window without cancelling anything.</summary>
    public void CloseQuietly()
    {
        _quiet = true;
        Close();
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
