/*
 * Runs a modal form that turns a chosen signing identity and appearance settings into a
 * CertificateSignJob. Ask returns the job only when Sign is pressed with a certificate selected.
 * Certificates come from a background listing of the own certificate and the store, from a PKCS#12
 * file opened with a password, or from a newly created own certificate; all of them land in one
 * observable row list shown by the ListBox. The selection, the look combo and the text fields feed
 * Chosen, Shaped and the preview. Job() reads the whole form afresh each time it is called, both
 * for the result and for every redraw of the AppearancePreview.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>
/// Chooses what a certificate signature is made with and how it looks: the certificate (from the
/// app's store, a smart card, a .p12/.pfx file or the user's own), what the signature shows, the
/// drawn signature in it, department, reason and location, and whether a timestamp is asked for.
/// </summary>
public sealed class CertificateSignWindow : Window
{
    /// <summary>
    /// Holds all values of the enum in declaration order; the look combo lists their titles in the
    /// same order, so its SelectedIndex indexes this array.
    /// </summary>
    private static readonly CertificateSignJob.Look[] Looks = Enum.GetValues<CertificateSignJob.Look>();

    /// <summary>
    /// The rows behind the ListBox. List and Add keep them unique by identity Id, and Add puts a
    /// newly added row first.
    /// </summary>
    private readonly ObservableCollection<CertificateRow> _rows = [];
    private readonly ListBox _list;
    private readonly StackPanel _listing;
    private readonly TextBlock _noneFound;
    private readonly TextBlock _problem;
    private readonly Button _create;
    private readonly ComboBox _look;
    private readonly ComboBox _drawing;
    private readonly Control _drawingRow;
    private readonly TextBox _department;
    private readonly TextBox _reason;
    private readonly TextBox _location;
    private readonly CheckBox _timestamp;
    private readonly AppearancePreview _preview;
    private readonly Control _previewRow;
    private readonly Button _sign;
    /// <summary>
    /// Set once the department text differs from what Chosen filled in; from then on, choosing
    /// another certificate leaves the field alone.
    /// </summary>
    private bool _departmentTyped;
    /// <summary>What <see cref="Chosen"/> last put in the department field.</summary>
    private string _filled = "";
    /// <summary>
    /// Stays null unless Sign produced a job, so closing by Cancel, Escape or the title bar makes
    /// Ask return null.
    /// </summary>
    private CertificateSignJob? _result;

    /// <summary>Asks how to sign; null when cancelled.</summary>
    public static CertificateSignJob? Ask(Window owner)
    {
        var window = new CertificateSignWindow();
        Modal.ShowDialog(window, owner);
        return window._result;
    }

    private CertificateSignWindow()
    {
        Title = Strings.CertificateSign_Title;
        Width = 640;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 860;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        body.Children.Add(new TextBlock { Text = Strings.CertificateSign_Title, Classes = { "title" } });
        body.Children.Add(new TextBlock
        {
            Text = Strings.CertificateSign_Explanation,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 14),
            Classes = { "secondary" },
        });

        // --- Certificate
        body.Children.Add(Heading(Strings.CertificateSign_Certificate));
        _list = new ListBox
        {
            ItemsSource = _rows,
            MaxHeight = 210,
            ItemTemplate = new FuncDataTemplate<CertificateRow>((row, _) => row is null ? null : RowView(row)),
        };
        AutomationProperties.SetName(_list, Strings.CertificateSign_Certificate);
        // Every change of selection goes through Chosen, including the ones that List and Add make
        // in code.
        _list.SelectionChanged += (_, _) => Chosen();
        _listing = new StackPanel { Margin = new Thickness(0, 8) };
        // The indeterminate bar shows while the background listing runs; List hides it when the
        // listing is done.
        _listing.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3 });
        _noneFound = new TextBlock { Text = Strings.CertificateSign_NoneFound, TextWrapping = TextWrapping.Wrap, IsVisible = false, Classes = { "secondary" } };
        _problem = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, Foreground = AppTheme.CriticalBrush, Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(_listing);
        body.Children.Add(_noneFound);
        body.Children.Add(_list);
        body.Children.Add(_problem);

        var open = new Button { Content = Strings.CertificateSign_OpenFile };
        open.Click += (_, _) => OpenFile();
        // Stays hidden until the listing has run and found no own certificate; List and CreateOwn
        // set its visibility.
        _create = new Button { Content = Strings.CertificateSign_Create, IsVisible = false };
        _create.Click += (_, _) => CreateOwn();
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { open, _create },
        });

        // --- What the signature shows
        var form = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 18, 0, 0) };
        _look = new ComboBox
        {
            ItemsSource = Looks.Select(CertificateSignJob.Title).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        _look.SelectionChanged += (_, _) => Shaped();
        Row(form, Strings.CertificateSign_Shows, _look);

        _drawing = new ComboBox { PlaceholderText = Strings.CertificateSign_SavedSignature, MinWidth = 220 };
        AutomationProperties.SetName(_drawing, Strings.CertificateSign_Signature);
        // _preview is assigned further down the constructor, and these handlers run only after
        // that.
        _drawing.SelectionChanged += (_, _) => _preview!.InvalidateVisual();
        var draw = new Button { Content = Strings.CertificateSign_CreateSignature, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        draw.Click += (_, _) =>
        {
            // SignaturePadWindow.Ask saves the new signature before returning it, so FillDrawings
            // reloads the store and selects the new signature by Id.
            if (SignaturePadWindow.Ask(this, Signature.Kind.Signature) is { } made) FillDrawings(made);
        };
        var drawingPanel = new StackPanel { Orientation = Orientation.Horizontal, Children = { _drawing, draw } };
        // Row returns the field, here the whole panel, so Shaped can disable the drawing row for
        // looks that have no drawn signature.
        _drawingRow = Row(form, Strings.CertificateSign_Signature, drawingPanel);

        _department = Field(form, Strings.CertificateSign_Department, Strings.CertificateSign_DepartmentHint);
        _department.TextChanged += (_, _) =>
        {
            // Raised after the assignment has returned, so only text other than the certificate's own counts as typed.
            if ((_department.Text ?? "") != _filled) _departmentTyped = true;
            _preview!.InvalidateVisual();
        };
        _reason = Field(form, Strings.CertificateSign_Reason, Strings.CertificateSign_ReasonHint);
        _location = Field(form, Strings.CertificateSign_Location, Strings.CertificateSign_LocationHint);
        body.Children.Add(form);

        // Starts from Timestamps.IsEnabled; the check sets only this job's flag, which Job()
        // reads.
        _timestamp = new CheckBox { Content = Strings.CertificateSign_Timestamp, IsChecked = Timestamps.IsEnabled, Margin = new Thickness(0, 6, 0, 0) };
        body.Children.Add(_timestamp);
        body.Children.Add(new TextBlock
        {
            Text = Strings.CertificateSign_TimestampDetail,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(28, 0, 0, 0),
            Classes = { "secondary" },
        });

        // --- Preview
        _preview = new AppearancePreview(() => Job()) { Width = 300, Height = 96, HorizontalAlignment = HorizontalAlignment.Left };
        var previewPanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        previewPanel.Children.Add(Heading(Strings.CertificateSign_Preview));
        previewPanel.Children.Add(new Border
        {
            Child = _preview,
            Background = Brushes.White,
            BorderBrush = new ImmutableSolidColorBrush(Color.FromArgb(60, 128, 128, 128)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        _previewRow = previewPanel;
        body.Children.Add(previewPanel);

        // --- Buttons
        _sign = new Button { MinWidth = 96, IsDefault = true, IsEnabled = false, HorizontalContentAlignment = HorizontalAlignment.Center };
        _sign.Classes.Add("accent");
        _sign.Click += (_, _) =>
        {
            // Job() is null when no certificate is selected, and then the window stays open.
            _result = Job();
            if (_result is not null) Close();
        };
        var cancel = new Button
        {
            Content = Strings.Common_Cancel,
            MinWidth = 96,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        cancel.Click += (_, _) => Close();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_sign);
        actions.Children.Add(cancel);
        var bar = new Border { Child = actions, Padding = new Thickness(24, 16), BorderThickness = new Thickness(0, 1, 0, 0) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("PdfBarBrush"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("PdfDividerBrush"));

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = root;

        // Order matters: the drawings are loaded and the look applied before List, whose result
        // arrives later on the UI thread and may select the first row.
        FillDrawings(null);
        Shaped();
        List();
    }

    /// <summary>
    /// Lists the store, the tokens and the own certificate on a worker: a token may take seconds
    /// to answer, and the window stays usable meanwhile.
    /// </summary>
    private void List()
    {
        // Reading the own certificate and the store runs off the UI thread; any exception there
        // ends up on the task.
        Task.Run(() =>
        {
            var found = new List<SigningIdentity>();
            if (OwnCertificate.Load() is { } own) found.Add(own);
            found.AddRange(CertificateStore.StoreIdentities());
            return found;
        }).ContinueWith(task => Dispatcher.UIThread.Post(() =>
        {
            _listing.IsVisible = false;
            if (task.Exception is { } error) Log.Write(error.InnerException ?? error);
            // A failed listing is logged and treated as finding nothing, so the window still
            // offers to open a file.
            var found = task.IsCompletedSuccessfully ? task.Result : [];
            foreach (SigningIdentity identity in found)
                if (!_rows.Any(row => row.Identity.Id == identity.Id))
                    _rows.Add(new CertificateRow(identity));
            _create.IsVisible = !_rows.Any(row => row.Identity.Origin == SigningIdentity.Source.Own);
            _noneFound.IsVisible = _rows.Count == 0;
            // Picks the first row only when nothing is selected yet, so a certificate chosen or
            // opened in the meantime stays selected.
            if (_list.SelectedIndex < 0 && _rows.Count > 0) _list.SelectedIndex = 0;
        }), TaskScheduler.Default);
    }

    private SigningIdentity? Identity => (_list.SelectedItem as CertificateRow)?.Identity;

    /// <summary>
    /// An index of -1, meaning no item is selected, falls back to the first look.
    /// </summary>
    private CertificateSignJob.Look Look => Looks[Math.Max(_look.SelectedIndex, 0)];

    /// <summary>The job as the window stands, or null with no certificate chosen.</summary>
    private CertificateSignJob? Job()
    {
        if (Identity is not { } identity) return null;
        // A drawn signature belongs only to the look with signature and details; every other look
        // gets none, even when one is picked.
        Signature? drawing = Look == CertificateSignJob.Look.SignatureAndDetails
            ? (_drawing.SelectedItem as ComboBoxItem)?.Tag as Signature
            : null;
        // The text fields are trimmed and a null text counts as empty; the timestamp flag is true
        // only when the box is checked, not when it is indeterminate.
        return new CertificateSignJob(identity, Look, drawing,
            (_department.Text ?? "").Trim(), (_reason.Text ?? "").Trim(), (_location.Text ?? "").Trim(),
            _timestamp.IsChecked == true);
    }

    private void Chosen()
    {
        _sign.IsEnabled = Identity is not null;
        // A new selection clears any earlier file error.
        _problem.IsVisible = false;
        // The certificate's own department fills the field until the user types one.
        if (Identity is { } identity && !_departmentTyped)
            _department.Text = _filled = identity.Info.Department;
        _preview.InvalidateVisual();
    }

    private void Shaped()
    {
        // Invisible hides the preview and labels the button Sign; any visible look shows the
        // preview and labels the button Place.
        bool visible = Look != CertificateSignJob.Look.Invisible;
        _drawingRow.IsEnabled = Look == CertificateSignJob.Look.SignatureAndDetails;
        _previewRow.IsVisible = visible;
        _sign.Content = visible ? Strings.CertificateSign_Place : Strings.CertificateSign_Sign;
        _preview.InvalidateVisual();
    }

    /// <summary>The saved signatures that have vector art, newest chosen, or <paramref name="chosen"/>.</summary>
    private void FillDrawings(Signature? chosen)
    {
        // Only signatures with vector art are offered. Each ComboBoxItem carries its Signature in
        // Tag, which Job() reads back.
        var items = SignatureStore.Signatures.Where(signature => signature.Art is not null)
            .Select(signature => new ComboBoxItem
            {
                Tag = signature,
                Content = new Image { Source = signature.Thumbnail(150, 40), Width = 150, Height = 40 },
            }).ToList();
        _drawing.ItemsSource = items;
        // With no chosen signature the last item is selected, or -1 when the list is empty. With a
        // chosen signature, FindIndex matches by Id and gives -1 when it is not in the list, which
        // leaves nothing selected.
        _drawing.SelectedIndex = chosen is null
            ? items.Count - 1
            : items.FindIndex(item => ((Signature)item.Tag!).Id == chosen.Id);
    }

    private void OpenFile()
    {
        var options = new FilePickerOpenOptions
        {
            Title = Strings.CertificateSign_OpenFileTitle,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Strings.CertificateSign_FileFilter)
                {
                    Patterns = ["*.p12", "*.pfx", "*.P12", "*.PFX"],
                    MimeTypes = ["application/x-pkcs12"],
                },
                new FilePickerFileType(Strings.Dialog_AllFiles) { Patterns = ["*"] },
            ],
        };
        // Modal.Wait turns the async picker into a blocking call here; a cancelled picker gives no
        // files, and a file with no local path is ignored.
        IReadOnlyList<IStorageFile> files = Modal.Wait(StorageProvider.OpenFilePickerAsync(options));
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        string name = Path.GetFileName(path);
        try
        {
            // The content type is checked before a password is asked for, so a file that isn't
            // PKCS#12 is refused at once; read and parse failures show the file-not-read message.
            if (X509Certificate2.GetCertContentType(path) != X509ContentType.Pkcs12)
            {
                Problem(Strings.CertificateSign_NotAPfx);
                return;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Problem(Strings.CertificateSign_FileNotRead);
            return;
        }

        bool refused = false;
        SigningIdentity opened;
        // A refused password asks again; a file with no key, or one that can't be read, stops.
        while (true)
        {
            // The refused flag lets the dialog say that the last password was wrong; a null answer
            // means the user gave up, and nothing changes.
            if (PasswordDialog.AskForCertificate(this, name, refused) is not { } password) return;
            try
            {
                // The catches below treat a CryptographicException as a refused password and ask
                // again; an InvalidDataException or an I/O error ends the attempt with a message.
                opened = CertificateStore.Open(path, password);
                break;
            }
            catch (CryptographicException) { refused = true; }
            catch (InvalidDataException) { Problem(Strings.CertificateSign_NotAPfx); return; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Problem(Strings.CertificateSign_FileNotRead);
                return;
            }
        }
        // An opened certificate must allow document signing and be valid now before it is listed;
        // if either check fails, the reason is shown and nothing is added.
        if (!opened.Info.IsForSigningDocuments) { Problem(Strings.CertificateSign_NotForDocuments); return; }
        if (!opened.Info.IsValidNow) { Problem(Strings.CertificateSign_NotValidNow); return; }
        Add(new CertificateRow(opened));
    }

    private void CreateOwn()
    {
        if (CreateCertificateWindow.Ask(this) is not { } own) return;
        // Earlier own certificates are removed first. They are copied to a list so the collection
        // isn't changed while it is being enumerated, which leaves at most one own row.
        foreach (CertificateRow old in _rows.Where(row => row.Identity.Origin == SigningIdentity.Source.Own).ToList())
            _rows.Remove(old);
        _create.IsVisible = false;
        Add(new CertificateRow(own));
    }

    private void Add(CertificateRow row)
    {
        // Replaces a row that has the same Id instead of duplicating it, puts the new row on top
        // and selects it, which runs Chosen.
        CertificateRow? same = _rows.FirstOrDefault(existing => existing.Identity.Id == row.Identity.Id);
        if (same is not null) _rows.Remove(same);
        _rows.Insert(0, row);
        _noneFound.IsVisible = false;
        _list.SelectedItem = row;
    }

    private void Problem(string text)
    {
        // Stays shown until the next selection change, when Chosen hides it.
        _problem.Text = text;
        _problem.IsVisible = true;
    }

    private static Control RowView(CertificateRow row)
    {
        // The icon sits in the left column, aligned to the top so that it lines up with the name
        // line.
        var glyph = new TextBlock
        {
            Text = row.Glyph,
            FontFamily = Icons.Regular,
            FontSize = 20,
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(glyph, Dock.Left);
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock { Text = row.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        texts.Children.Add(new TextBlock { Text = row.Detail, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Classes = { "secondary" } });
        var view = new DockPanel { Children = { glyph, texts } };
        // Gives each list entry the certificate's name for screen readers.
        AutomationProperties.SetName(view, row.Name);
        return view;
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, Margin = new Thickness(0, 0, 0, 6), Classes = { "subtitle" } };

    private static Control Row(Grid form, string label, Control field)
    {
        // Each call appends an Auto row and takes its index from the current row count, so rows
        // appear in call order: the label in column 0 with a minimum width of 130, the field in
        // column 1.
        int row = form.RowDefinitions.Count;
        form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 8), MinWidth = 130 };
        Grid.SetRow(name, row);
        form.Children.Add(name);
        field.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        form.Children.Add(field);
        // The label goes with its field when the field is turned off.
        field.PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty) name.Opacity = field.IsEnabled ? 1 : 0.5;
        };
        return field;
    }

    private static TextBox Field(Grid form, string label, string hint)
    {
        // The visible label also becomes the box's accessible name.
        var box = new TextBox { PlaceholderText = hint };
        AutomationProperties.SetName(box, label);
        Row(form, label, box);
        return box;
    }

    /// <summary>The signature's look in a box of its own, drawn as the signed page will show it.</summary>
    private sealed class AppearancePreview(Func<CertificateSignJob?> job) : Control
    {
        /// <summary>
        /// Font families are tried in this order when the text lines are shaped.
        /// </summary>
        private static readonly Typeface Text = new("Liberation Sans, Arial, Helvetica, sans-serif");

        public override void Render(DrawingContext context)
        {
            // The white background is painted first; with no job, or with the Invisible look,
            // nothing more is drawn.
            context.FillRectangle(Brushes.White, new Rect(Bounds.Size));
            if (job() is not { } current || current.Appearance == CertificateSignJob.Look.Invisible) return;
            // The appearance is laid out at the preview's own size, with the current time passed
            // to the builder.
            SignatureAppearance look = SignatureAppearanceBuilder.Make(current, new PdfSize(Bounds.Width, Bounds.Height), DateTimeOffset.Now);
            IBrush ink = Brush(look.Ink);
            IBrush text = Brush(look.TextColor);
            foreach (VectorPath path in look.Drawing)
            {
                // Filled paths are painted with the ink; the others are stroked with round caps
                // and joins, at least 0.5 wide so that very thin lines still show.
                if (path.Filled) context.DrawGeometry(ink, null, Signature.Geometry(path));
                else context.DrawGeometry(null, new Pen(ink, Math.Max(path.LineWidth, 0.5), lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), Signature.Geometry(path));
            }
            foreach (VectorPath path in look.TextDrawing)
                context.DrawGeometry(text, null, Signature.Geometry(path));
            foreach (AppearanceLine line in look.Lines)
            {
                var shaped = new FormattedText(line.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Text, line.Size, text);
                // FormattedText is placed by its top-left corner, so the line's baseline is moved
                // up by the text's own baseline offset: a baseline at y 60 with an offset of 12
                // draws from y 48.
                context.DrawText(shaped, new Point(line.Baseline.X, line.Baseline.Y - shaped.Baseline));
            }
        }

        private static IBrush Brush(Rgba color)
        {
            (uint red, uint green, uint blue, uint alpha) = color.Bytes;
            return new ImmutableSolidColorBrush(Color.FromArgb((byte)alpha, (byte)red, (byte)green, (byte)blue));
        }
    }
}
