using Avalonia.Layout;
using ObreVia.Create;
using ObreVia.Engine.Reduce;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// Writes a lighter copy of the open document. The user picks how far to go and where the copy
/// goes; the reduction runs off the UI thread, and Cancel (or closing the window) stops it.
/// </summary>
public sealed class ReduceFileSizeWindow : Window
{
    /// <summary>What the copy saved against the document as it stands.</summary>
    public sealed record Result(long BytesSaved);

    /// <summary>
    /// Asks for a level and a place, then writes the copy. Null when cancelled or when the copy
    /// could not be made (the error has then been shown).
    /// </summary>
    public static Result? Ask(Window owner)
    {
        var dialog = new ReduceFileSizeWindow((DocumentWindow)owner);
        Modal.ShowDialog(dialog, owner);
        // Shown once the dialog is gone, so the message has the document window as its owner.
        if (dialog._error is { } error)
            MessageDialog.Show(owner, Strings.Reduce_Failed, ErrorText.Describe(error), MessageBoxImage.Error);
        return dialog._result;
    }

    private readonly DocumentWindow _document;
    private readonly RadioButton[] _levels;
    private readonly Button _save;
    private readonly TextBlock _working;
    private readonly ProgressBar _bar;
    private Result? _result;
    private Exception? _error;
    /// <summary>Non-null exactly while the copy is being made; it is both the busy flag and the way to cancel.</summary>
    private CancellationTokenSource? _running;

    private ReduceFileSizeWindow(DocumentWindow document)
    {
        _document = document;
        MessageDialog.Dress(this);

        // In ReductionLevel's order, Balanced chosen.
        _levels =
        [
            Level(Strings.Reduce_HighQuality, Strings.Reduce_HighQualityDetail),
            Level(Strings.Reduce_Balanced, Strings.Reduce_BalancedDetail),
            Level(Strings.Reduce_Smallest, Strings.Reduce_SmallestDetail),
        ];
        _levels[(int)ReductionLevel.Balanced].IsChecked = true;

        _working = new TextBlock { Text = Strings.Reduce_Working, Margin = new Thickness(0, 16, 0, 0), IsVisible = false };
        _bar = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 8, 0, 0), IsVisible = false };

        var texts = new StackPanel { MaxWidth = 440, MinWidth = 320 };
        texts.Children.Add(new TextBlock { Text = Strings.Reduce_Heading, TextWrapping = TextWrapping.Wrap, FontSize = 15, FontWeight = FontWeight.SemiBold });
        texts.Children.Add(new TextBlock { Text = Strings.Reduce_Explanation, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) });
        foreach (var level in _levels) texts.Children.Add(level);
        texts.Children.Add(_working);
        texts.Children.Add(_bar);

        _save = new Button { Content = Strings.Reduce_SaveCopy, MinWidth = 96, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        _save.Classes.Add("accent");
        _save.Click += (_, _) => _ = SaveCopyAsync();
        var cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 96, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();

        Content = MessageDialog.Frame(MessageBoxImage.None, texts, [_save, cancel]);

        // Closing while the copy is made only asks it to stop; the window closes once it has.
        Closing += (_, e) =>
        {
            if (_running is null) return;
            _running.Cancel();
            e.Cancel = true;
        };
    }

    /// <summary>A level's choice: its name, and what it does to pictures beneath it.</summary>
    private static RadioButton Level(string name, string detail) => new()
    {
        GroupName = "level",
        Margin = new Thickness(0, 8, 0, 0),
        Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = name, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Classes = { "secondary" } },
            },
        },
    };

    private async Task SaveCopyAsync()
    {
        if (_running is not null) return;
        var level = (ReductionLevel)Array.FindIndex(_levels, button => button.IsChecked == true);
        // The same start folder and naming as the redacted copy.
        string folder = _document.FilePath is not null
            ? Path.GetDirectoryName(_document.FilePath) ?? "" : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string suggested = string.Format(Strings.Reduce_FileName, Path.GetFileNameWithoutExtension(_document.DisplayName)) + ".pdf";
        string? path = DocumentOpener.AskForSaveLocation(this, suggested, folder);
        if (path is null) return;

        // Read here, on the UI thread, with a field still being typed in committed first.
        byte[] file = _document.Editor.FileData();
        string password = _document.Editor.DocumentPassword;
        var cancel = new CancellationTokenSource();
        // Set before the first await, so a second click during the work returns at the guard.
        _running = cancel;
        _save.IsEnabled = false;
        foreach (var button in _levels) button.IsEnabled = false;
        _working.IsVisible = _bar.IsVisible = true;
        try
        {
            _result = new Result(await Task.Run(() => Write(file, password, level, path, cancel.Token), cancel.Token));
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Log.Write(error);
            _error = error;
        }
        finally
        {
            _running = null;
            cancel.Dispose();
        }
        Close();
    }

    /// <summary>
    /// Reduces <paramref name="file"/> and writes the copy to <paramref name="path"/>: under a name
    /// nothing else occupies beside it, then moved over it, so a disk that fills midway leaves no
    /// finished file behind. A copy that came out no smaller is the file itself.
    /// </summary>
    /// <returns>The bytes the copy saved.</returns>
    internal static long Write(byte[] file, string? password, ReductionLevel level, string path, CancellationToken cancel)
    {
        var reduced = FileSizeReducer.Reduce(file, level, password, SkiaPictureCodec.Shared, cancel);
        // A cancel that arrives just as the reduction finishes still writes nothing.
        cancel.ThrowIfCancellationRequested();
        byte[] data = reduced.IsSmaller ? reduced.Data : file;

        // Written beside the target and moved over it, as the window writes its copies.
        DocumentWindow.WriteCopy(path, data);
        return file.Length - data.Length;
    }
}
