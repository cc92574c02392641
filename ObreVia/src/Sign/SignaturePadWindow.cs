/*
 * Runs a window where one of three tabs makes a Signature of the requested kind: mouse strokes
 * turned into vector art, typed text set in a chosen font, or a picture file cleaned into a PNG.
 * Every change in the open tab, the ink or the pad calls Update, which rebuilds the candidate
 * through Made to enable Save and refresh the typed preview. The picture tab goes through Recolor
 * instead, which cleans the stored file bytes in the current ink. Save keeps the result, and Ask
 * adds it to SignatureStore after the window has closed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>
/// Makes a new signature or set of initials: drawn with the mouse, typed in a handwriting font,
/// or cut out of a picture, in black or blue ink. What is made is saved in
/// <see cref="SignatureStore"/> before <see cref="Ask"/> returns it.
/// </summary>
public sealed class SignaturePadWindow : Window
{
    /// <summary>
    /// The pen width for strokes both on the pad and in the art built from them, so what is saved
    /// matches what was drawn.
    /// </summary>
    private const double PadLineWidth = 2.5;

    private readonly Signature.Kind _kind;
    private readonly TabControl _modes;
    private readonly DrawingPad _pad;
    private readonly TextBox _typed;
    private readonly ComboBox _style;
    private readonly SignaturePreview _typedPreview;
    private readonly SignaturePreview _picturePreview;
    private readonly TextBlock _pictureProblem;
    private readonly RadioButton _blue;
    private readonly Button _save;
    /// <summary>
    /// The bytes as read from the chosen file, kept so that a change of ink can clean them again.
    /// </summary>
    private byte[]? _pictureFile;
    /// <summary>
    /// The cleaned PNG in the current ink, or null when no picture is chosen or cleaning found
    /// nothing.
    /// </summary>
    private byte[]? _picture;
    private Signature? _result;

    /// <summary>Asks for a new signature of <paramref name="kind"/>, saves it and returns it; null when cancelled.</summary>
    public static Signature? Ask(Window? owner, Signature.Kind kind)
    {
        var window = new SignaturePadWindow(kind);
        // MessageDialog.Usable decides whether the given window can own the dialog. With no owner,
        // the window is shown on its own and this call waits for its Closed event instead.
        owner = MessageDialog.Usable(owner);
        if (owner is not null)
        {
            Modal.ShowDialog(window, owner);
        }
        else
        {
            // Opened from the welcome window or a check, with no window to belong to.
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            Modal.Wait(closed.Task);
        }
        // Only a saved result reaches the store, and only after the window has closed.
        if (window._result is { } made)
            SignatureStore.Add(made);
        return window._result;
    }

    private SignaturePadWindow(Signature.Kind kind)
    {
        _kind = kind;
        string title = kind == Signature.Kind.Initials ? Strings.SignaturePad_NewInitials : Strings.SignaturePad_NewSignature;
        Title = title;
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // --- Draw: a pad with a line to sign above.
        _pad = new DrawingPad { Height = 190 };
        // Every finished stroke and every clear re-checks whether Save can be enabled.
        _pad.Changed += Update;
        var clear = new Button { Content = Strings.SignaturePad_Clear, Margin = new Thickness(0, 8, 0, 0) };
        // Clear drops all strokes and raises Changed, so Save turns off.
        clear.Click += (_, _) => _pad.Clear();
        var signAbove = new TextBlock
        {
            Text = Strings.SignaturePad_SignAbove,
            FontSize = 12,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 14),
            IsHitTestVisible = false,
        };
        // The hint sits over the pad in the same panel but ignores hit testing, so presses on it
        // still reach the pad.
        var padFrame = Framed(new Panel { Children = { _pad, signAbove } });
        var draw = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        draw.Children.Add(padFrame);
        DockPanel clearRow = new();
        clearRow.Children.Add(clear);
        draw.Children.Add(clearRow);

        // --- Type: a name set in a handwriting font.
        _typed = new TextBox
        {
            PlaceholderText = kind == Signature.Kind.Initials ? Strings.SignaturePad_YourInitials : Strings.SignaturePad_YourName,
        };
        AutomationProperties.SetName(_typed, _typed.PlaceholderText);
        _typed.TextChanged += (_, _) => Update();
        _style = new ComboBox
        {
            MinWidth = 200,
            ItemsSource = SignatureArt.Fonts.Select(font => new ComboBoxItem
            {
                Content = font,
                FontFamily = new FontFamily(font),
                FontSize = 18,
            }).ToList(),
            SelectedIndex = SignatureArt.Fonts.Length > 0 ? 0 : -1,
        };
        AutomationProperties.SetName(_style, Strings.SignaturePad_Style);
        _style.SelectionChanged += (_, _) => Update();
        _typedPreview = new SignaturePreview { Height = 130 };
        var styleRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var styleLabel = new TextBlock { Text = Strings.SignaturePad_Style, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(styleLabel, Dock.Left);
        styleRow.Children.Add(styleLabel);
        styleRow.Children.Add(_style);
        var type = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        type.Children.Add(_typed);
        type.Children.Add(styleRow);
        type.Children.Add(Framed(_typedPreview, new Thickness(0, 12, 0, 0)));

        // --- Picture: a scan or photo, its paper taken away.
        var choose = new Button { Content = Strings.SignaturePad_ChoosePicture };
        choose.Click += (_, _) => ChoosePicture();
        _picturePreview = new SignaturePreview { Height = 130 };
        _pictureProblem = new TextBlock
        {
            Text = Strings.SignaturePad_NoInkFound,
            TextWrapping = TextWrapping.Wrap,
            Foreground = AppTheme.CriticalBrush,
            Margin = new Thickness(0, 8, 0, 0),
            IsVisible = false,
        };
        var picture = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        picture.Children.Add(new TextBlock { Text = Strings.SignaturePad_PictureHint, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        picture.Children.Add(choose);
        picture.Children.Add(Framed(_picturePreview, new Thickness(0, 12, 0, 0)));
        picture.Children.Add(_pictureProblem);

        _modes = new TabControl
        {
            ItemsSource = new[]
            {
                new TabItem { Header = Strings.SignaturePad_Draw, Content = draw },
                new TabItem { Header = Strings.SignaturePad_Type, Content = type },
                new TabItem { Header = Strings.SignaturePad_Picture, Content = picture },
            },
        };
        // Switching tabs re-checks Save against what the newly opened tab holds, so text typed
        // earlier counts again when its tab is reopened.
        _modes.SelectionChanged += (_, _) => Update();

        // --- Ink
        var black = new RadioButton { Content = Strings.SignaturePad_BlackInk, GroupName = "ink", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        _blue = new RadioButton { Content = Strings.SignaturePad_BlueInk, GroupName = "ink" };
        // The ink choices share a group, so choosing black unchecks blue and fires this handler
        // too; one handler covers both directions.
        _blue.IsCheckedChanged += (_, _) =>
        {
            // The pad's brush, the cleaned picture and the Save state all follow the new ink.
            _pad.Ink = Brush(Ink);
            Recolor();
            Update();
        };
        var inks = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        inks.Children.Add(black);
        inks.Children.Add(_blue);

        var kept = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Opacity = 0.75 };
        kept.Children.Add(new TextBlock { Text = "\uE790", FontFamily = Icons.Regular, FontSize = 12, Margin = new Thickness(0, 2, 6, 0) });
        kept.Children.Add(new TextBlock { Text = Strings.Linux_SignaturePadPrivate, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        body.Children.Add(new TextBlock { Text = title, Classes = { "title" } });
        body.Children.Add(_modes);
        body.Children.Add(inks);
        body.Children.Add(kept);

        _save = new Button
        {
            Content = Strings.SignaturePad_Save,
            MinWidth = 96,
            IsDefault = true,
            IsEnabled = false,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _save.Classes.Add("accent");
        _save.Click += (_, _) =>
        {
            _result = Made();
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
        actions.Children.Add(_save);
        actions.Children.Add(cancel);
        var bar = new Border { Child = actions, Padding = new Thickness(24, 16), BorderThickness = new Thickness(0, 1, 0, 0) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("PdfBarBrush"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("PdfDividerBrush"));

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>
    /// Palette.Ink when the blue option is checked, otherwise black; this colour is stored with the
    /// signature and is also used to clean pictures.
    /// </summary>
    private Rgba Ink => _blue.IsChecked == true ? Palette.Ink : Rgba.Black;

    private int Mode => _modes.SelectedIndex;

    /// <summary>What the open mode has made so far, or null while it is empty.</summary>
    private Signature? Made()
    {
        // The modes follow the tab order: 0 is draw, 1 is type, and anything else is picture.
        switch (Mode)
        {
            case 0:
                // Needs at least one stroke of two or more points; a click alone counts, because
                // the pad gives it a second point on release.
                return _pad.Strokes.Any(stroke => stroke.Count >= 2)
                    ? new Signature { Type = _kind, Art = SignatureArt.FromStrokes(_pad.Strokes, PadLineWidth), Color = Ink }
                    : null;
            case 1:
                string text = (_typed.Text ?? "").Trim();
                if (text.Length == 0 || _style.SelectedIndex < 0) return null;
                // The style index matches SignatureArt.Fonts because the combo items were built
                // from that array in order; art that comes out empty yields null, so Save stays
                // off.
                VectorArt art = SignatureArt.FromText(text, SignatureArt.Fonts[_style.SelectedIndex]);
                return art.IsEmpty ? null : new Signature { Type = _kind, Art = art, Color = Ink };
            default:
                // A picture signature carries the cleaned PNG and no vector art.
                return _picture is null ? null : new Signature { Type = _kind, ImagePng = _picture, Color = Ink };
        }
    }

    private void Update()
    {
        if (_save is null) return;   // still being built
        Signature? made = Made();
        // Only the typed preview is fed here; the pad draws itself, and Recolor sets the picture
        // preview.
        if (Mode == 1) _typedPreview.Shown = made;
        _save.IsEnabled = made is not null;
    }

    /// <summary>A picture is cleaned in the ink it will be saved in, so a change of ink cleans it again.</summary>
    private void Recolor()
    {
        if (_pictureFile is null) return;
        // Clean always starts from the original file bytes, not from an earlier cleaned result; a
        // null result shows the problem text and clears the preview.
        _picture = SignatureArt.Clean(_pictureFile, Ink);
        _pictureProblem.IsVisible = _picture is null;
        _picturePreview.Shown = _picture is null ? null : new Signature { Type = _kind, ImagePng = _picture, Color = Ink };
    }

    private void ChoosePicture()
    {
        var options = new FilePickerOpenOptions
        {
            Title = Strings.SignaturePad_ChoosePicture,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Strings.SignaturePad_Picture)
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif", "*.PNG", "*.JPG", "*.JPEG"],
                    MimeTypes = ["image/png", "image/jpeg", "image/webp", "image/bmp", "image/gif"],
                },
                new FilePickerFileType(Strings.Dialog_AllFiles) { Patterns = ["*"] },
            ],
        };
        // The picker is awaited through Modal.Wait; cancelling, or choosing a file with no local
        // path, leaves the current picture as it was.
        IReadOnlyList<IStorageFile> files = Modal.Wait(StorageProvider.OpenFilePickerAsync(options));
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        // On a read failure the error text is shown and the earlier picture, if any, stays.
        try { _pictureFile = File.ReadAllBytes(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(this, Strings.SignaturePad_NoInkFound, error.Message, MessageBoxImage.Error);
            return;
        }
        // Recolor cleans the new bytes, then Update enables Save when a cleaned picture exists.
        Recolor();
        Update();
    }

    /// <summary>
    /// A white rounded frame that clips its content, so strokes drawn near the edge don't spill
    /// past the rounded corners.
    /// </summary>
    private static Border Framed(Control content, Thickness? margin = null) => new()
    {
        Child = content,
        Background = Brushes.White,
        BorderBrush = new ImmutableSolidColorBrush(Color.FromArgb(60, 128, 128, 128)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        ClipToBounds = true,
        Margin = margin ?? default,
    };

    /// <summary>
    /// Unpacks Rgba.Bytes in red, green, blue, alpha order and reorders the channels for
    /// Color.FromArgb, casting each to a byte.
    /// </summary>
    private static IBrush Brush(Rgba ink)
    {
        (uint red, uint green, uint blue, uint alpha) = ink.Bytes;
        return new ImmutableSolidColorBrush(Color.FromArgb((byte)alpha, (byte)red, (byte)green, (byte)blue));
    }

    /// <summary>Where the mouse signs: each press, drag and release is one stroke, in points, y down.</summary>
    private sealed class DrawingPad : Control
    {
        /// <summary>
        /// The strokes in drawing order; _current, the stroke being drawn, is also the last entry
        /// here, so moves extend it in place.
        /// </summary>
        private readonly List<List<PdfPoint>> _strokes = [];
        private List<PdfPoint>? _current;

        public DrawingPad()
        {
            Cursor = new Cursor(StandardCursorType.Cross);
            Focusable = true;
        }

        public event Action? Changed;

        /// <summary>
        /// The brush for the strokes; SignatureArt gets only the points, and the saved colour comes
        /// from the ink choice.
        /// </summary>
        public IBrush Ink { get; set; } = Brushes.Black;

        public IReadOnlyList<List<PdfPoint>> Strokes => _strokes;

        public void Clear()
        {
            _strokes.Clear();
            _current = null;
            InvalidateVisual();
            Changed?.Invoke();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Only the left button starts a stroke; capturing the pointer keeps the moves and the
            // release coming here even when the pointer leaves the pad.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            e.Pointer.Capture(this);
            Point at = e.GetPosition(this);
            _current = [new PdfPoint(at.X, at.Y)];
            _strokes.Add(_current);
            e.Handled = true;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            if (_current is null) return;
            Point at = e.GetPosition(this);
            PdfPoint last = _current[^1];
            // Points closer than a pixel add nothing but weight.
            if (Math.Abs(at.X - last.X) + Math.Abs(at.Y - last.Y) < 1) return;
            _current.Add(new PdfPoint(at.X, at.Y));
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            if (_current is null) return;
            // A click without a drag leaves a dot.
            if (_current.Count == 1) _current.Add(new PdfPoint(_current[0].X + 0.5, _current[0].Y + 0.5));
            _current = null;
            e.Pointer.Capture(null);
            InvalidateVisual();
            // Changed fires only on release and on clear, not during the drag, so Save is
            // re-checked once per stroke.
            Changed?.Invoke();
        }

        public override void Render(DrawingContext context)
        {
            // Painting the whole area, even transparently, makes the pad take pointer presses over
            // its empty parts too.
            context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            // The line to sign on, a quarter up from the bottom.
            double lineY = Bounds.Height * 0.72;
            context.DrawLine(new Pen(Brushes.LightGray, 1), new Point(24, lineY), new Point(Bounds.Width - 24, lineY));
            // One pen serves all strokes and is rebuilt at each render, so it picks up the current
            // Ink; strokes with a single point are skipped.
            var pen = new Pen(Ink, PadLineWidth, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            foreach (List<PdfPoint> stroke in _strokes.Where(s => s.Count >= 2))
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext figure = geometry.Open())
                {
                    // Each stroke is an open, unfilled figure drawn as connected line segments
                    // through the recorded points.
                    figure.BeginFigure(new Point(stroke[0].X, stroke[0].Y), false);
                    foreach (PdfPoint point in stroke.Skip(1)) figure.LineTo(new Point(point.X, point.Y));
                    figure.EndFigure(false);
                }
                context.DrawGeometry(null, pen, geometry);
            }
        }
    }

    /// <summary>A signature drawn to fit, centred, as it will look.</summary>
    private sealed class SignaturePreview : Control
    {
        private Signature? _shown;

        public Signature? Shown
        {
            get => _shown;
            set
            {
                _shown = value;
                InvalidateVisual();
            }
        }

        public override void Render(DrawingContext context)
        {
            if (_shown is null) return;
            Rect room = new Rect(Bounds.Size).Deflate(16);
            // The aspect ratio is width over height, clamped to at least 0.1 so that the division
            // below never divides by zero.
            double ratio = Math.Max(_shown.AspectRatio, 0.1);
            double width = Math.Min(room.Width, room.Height * ratio);
            double height = width / ratio;
            // Fits the largest box of that ratio into the room and centres it: in a 540 by 130
            // control the room is 508 by 98 at (16, 16), and a ratio of 3 gives 294 by 98, drawn
            // at x 123, y 16.
            _shown.Draw(context, new Rect(room.X + (room.Width - width) / 2, room.Y + (room.Height - height) / 2, width, height));
        }
    }
}
