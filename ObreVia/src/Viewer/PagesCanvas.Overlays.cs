/*
 * Draws the per-page overlays and hosts the in-place editors for the page stack. DrawToolOverlay
 * paints the active drag read from `_drag`, the signature and certificate-box previews that follow
 * `_hover`, and the selection outline, using `GeometryOf` to turn vector paths into view geometry.
 * The text editor runs as a lifecycle: `BeginTextBox` adds a `PageTextBox` to `Children` and
 * stores it in `_textBox`. `MeasureTextBox` and `ArrangeTextBox` size and place it during each
 * layout pass. `EndTextBox` removes it and, on commit, bakes its lines through `LaidOutLines` and
 * hands the markup to `Editor`. `EditNote` uses a popup instead, and `ChildList` keeps those
 * hosted controls in the canvas's logical and visual trees.
 */
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using ObreVia.Document;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Text;
using ObreVia.Engine;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Sign;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Input.TextInput;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ObreVia.Viewer
{
    /// <summary>
    /// The continuous page stack: every page of the open document stacked at one zoom,
    /// each with its selectable text and — when the current tool is active on it — the
    /// interaction that writes markup.
    /// </summary>
    public sealed partial class PagesCanvas : Control, IEditorCanvas
    {
        /// <summary>
        /// Draws the in-progress gestures and the selection, in the coordinate space the receiving
        /// method already transformed (the tool space for pen ink, the painting space for a new
        /// highlight), so the gesture shows exactly where the finished markup lands.
        /// </summary>
        private void DrawToolOverlay(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry)
        {
            // The edit-text overlay is painted first, so every gesture, preview and selection
            // drawn below lands on top of it.
            DrawEditTextOverlay(dc, index, frame, geometry);
            // Line widths are page units, so they are multiplied by the zoom: a 2-point pen at
            // scale 1.5 strokes 3 view pixels wide.
            double s = Scale;
            switch (_drag)
            {
                // Each case fires only for the page now being painted, so a drag on one page never
                // draws on its neighbours.
                case Drag.DrawingInk ink when ink.Page == index:
                    ToolStyle pen = ToolStyles.Style(Tool.Pen);
                    var penStroke = new Pen(BrushOf(pen.Color), pen.LineWidth * s, null,
                        PenLineCap.Round, PenLineJoin.Round, 10);
                    // Ink points go through `geometry.ToDisplay`, are smoothed into curves, and
                    // `GeometryOf` then adds the frame offset and view mapping.
                    dc.DrawGeometry(null, penStroke, GeometryOf(VectorPath.Smooth(ink.Points.Select(geometry.ToDisplay).ToList()), frame));
                    break;
                case Drag.DrawingShape shape when shape.Page == index:
                    ToolStyle style = ToolStyles.Style(shape.Tool);
                    IBrush strokeColour = BrushOf(style.Color);
                    var stroke = new Pen(strokeColour, style.LineWidth * s, null, PenLineCap.Round, PenLineJoin.Miter, 10);
                    // `Bounds` of the two corners gives a positive-size box whichever way the
                    // pointer is dragged, up-left as well as down-right.
                    PdfRect box = PdfRect.Bounds([shape.Start, shape.Current]);
                    // A stroke straddles its path, so the box shrinks by half the line width on
                    // each side to keep the ink inside the dragged area. With width 4, a 100×50
                    // drag outlines a 96×46 rect.
                    PdfRect inset = box.Inset(style.LineWidth / 2, style.LineWidth / 2);
                    switch (shape.Tool)
                    {
                        // Rectangle and oval draw nothing when the inset leaves a null rect.
                        case Tool.Rectangle when !inset.IsNull:
                            dc.DrawRectangle(null, stroke, ViewRect(inset.Offset(frame.X, frame.Y)));
                            break;
                        case Tool.Oval when !inset.IsNull:
                            Rect r = ViewRect(inset.Offset(frame.X, frame.Y));
                            dc.DrawEllipse(null, stroke, r.Center, r.Width / 2, r.Height / 2);
                            break;
                        // Line and arrow have no such guard and draw from start to current even at
                        // zero length.
                        case Tool.Line:
                            dc.DrawLine(stroke, View(shape.Start, frame), View(shape.Current, frame));
                            break;
                        case Tool.Arrow:
                            // The shaft stops at `head.Base`, and the triangle spans from the tip
                            // at the current point back to the two head corners.
                            var head = new ArrowHead(shape.Start, shape.Current, style.LineWidth);
                            dc.DrawLine(stroke, View(shape.Start, frame), View(head.Base, frame));
                            var triangle = new StreamGeometry();
                            using (StreamGeometryContext c = triangle.Open())
                            {
                                c.BeginFigure(View(shape.Current, frame), true);
                                c.LineTo(View(head.Left, frame), true);
                                c.LineTo(View(head.Right, frame), true);
                                c.EndFigure(true);
                            }
                            // The head is filled with the stroke colour and has no outline of its
                            // own.
                            dc.DrawGeometry(strokeColour, null, triangle);
                            break;
                    }
                    break;
                // Area marking is a flat fill in the current tool's colour at 0.4 opacity, with no
                // border.
                case Drag.MarkingArea area when area.Page == index:
                    dc.FillRectangle(BrushOf(ToolStyles.Style(Editor.Tool).Color, 0.4),
                        ViewRect(PdfRect.Bounds([area.Start, area.Current]).Offset(frame.X, frame.Y)));
                    break;
            }

            // The placement preview shows only while a signature is armed and the pointer hovers
            // over this page. It draws the stamp where a click would put it, at 70% opacity,
            // inside a dashed accent outline.
            Signature? stamp = Editor.Placement;
            if (stamp is not null && _hover is { } hovered && PageAt(hovered) == index)
            {
                PdfRect target = PlacementRect(stamp, DisplayPoint(hovered, index));
                Rect r = ViewRect(target.Offset(frame.X, frame.Y));
                using (dc.PushOpacity(0.7)) stamp.Draw(dc, r);
                dc.DrawRectangle(null, new Pen(AccentBrush, 1, new DashStyle([3.0, 3.0], 0)), r);
            }

            // The signature box, shown up to the click. While the drag runs, this same outline
            // is already the box being sized — the in-progress rubber band — so it never seems
            // to disappear and reappear.
            if (Editor.CertificatePlacement is not null)
            {
                // `box` stays null during any other drag, so during such a drag this page shows no
                // signature outline.
                PdfRect? box = null;
                if (_drag is Drag.PlacingBox placing && placing.Page == index)
                    box = PdfRect.Bounds([placing.Start, placing.Current]);
                else if (_drag is null && _hover is { } at && PageAt(at) == index)
                    box = StandardSignatureBox(DisplayPoint(at, index));

                if (box is { } frameRect)
                {
                    Rect r = ViewRect(frameRect.Offset(frame.X, frame.Y));
                    // The fill is the accent colour at alpha 20 of 255, a faint tint under the
                    // 1.5-pixel accent border.
                    Avalonia.Media.Color a = AppTheme.AccentColor;
                    dc.DrawRectangle(
                        new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(20, a.R, a.G, a.B)),
                        new Pen(AccentBrush, 1.5), r);
                }
            }

            // While a transform drag runs on this page, the outline follows `transforming.Current`
            // instead of the stored rect, so it tracks the live move or resize.
            if (Editor.SelectedAnnotation is { } selected && selected.Page == index)
            {
                PdfRect mark = _drag is Drag.Transforming transforming && transforming.Page == index
                    ? transforming.Current : selected.Annotation.Rect;
                PdfRect r = geometry.ToDisplay(mark);
                // A negative inset grows the rect by two hairlines on every side, so the dashes
                // sit just outside the markup.
                PdfRect outlined = r.Inset(-2 * Hairline, -2 * Hairline);
                var marching = new Pen(AccentBrush, 1.5, new DashStyle([3.0, 2.0], 0));
                dc.DrawRectangle(null, marching, ViewRect(outlined.Offset(frame.X, frame.Y)));
                if (selected.Annotation.CanResize)
                {
                    var handle = new Pen(AccentBrush, 1.5);
                    // One handle is drawn for each `Handle` value, as a white dot of radius 4.5
                    // view pixels at that corner of the grown outline.
                    foreach (Handle h in Enum.GetValues<Handle>())
                    {
                        Point corner = View(Corner(h, outlined), frame);
                        dc.DrawEllipse(Brushes.White, handle, corner, 4.5, 4.5);
                    }
                }
            }
        }

        /// <summary>
        /// A page path as a view geometry: the vertices through the page matrix, the inversion
        /// away, the curves preserved as the curves they are, never flattened.
        /// </summary>
        private StreamGeometry GeometryOf(VectorPath path, PdfRect frame)
        {
            // `open` tracks whether a figure has begun. Line and Curve elements that come before
            // any Move are dropped, because there is no figure to add them to.
            var result = new StreamGeometry();
            using StreamGeometryContext c = result.Open();
            bool open = false;
            foreach (PathElement e in path.Elements)
            {
                switch (e.Type)
                {
                    case PathElement.Kind.Move:
                        // Each Move ends the previous figure without closing it, so separate
                        // strokes never get a joining segment. `path.Filled` is passed on to every
                        // figure.
                        if (open) c.EndFigure(false);
                        c.BeginFigure(View(e.P1, frame), path.Filled);
                        open = true;
                        break;
                    case PathElement.Kind.Line:
                        if (open) c.LineTo(View(e.P1, frame));
                        break;
                    case PathElement.Kind.Curve:
                        if (open) c.CubicBezierTo(View(e.P1, frame), View(e.P2, frame), View(e.P3, frame));
                        break;
                }
            }
            // The last figure has no following Move, so it is ended here.
            if (open) c.EndFigure(false);
            return result;
        }

        // MARK: - The text editor

        private void BeginTextBox(int index, PdfPoint display, PageAnnotation? existing)
        {
            // Any editor already open is committed first, so only one text box exists at a time.
            EndTextBox(true);
            ToolStyle style = ToolStyles.Style(Tool.Text);
            Markup? origin = existing?.Markup;
            // An existing note reopens with its own size and colour; a new one takes the Text
            // tool's style.
            double pointSize = origin?.FontSize ?? style.FontSize;
            Rgba ink = origin?.Color ?? style.Color;

            // New text centres its first line on the click; an existing note reopens at its
            // own rect.
            double leading = TextStamp.LineSpacing * pointSize;
            // The origin is in frame-offset space. Both cases shift 3 left and 2 up. New text also
            // rises by half a leading, so at size 12 its first line's middle sits on the click.
            PdfPoint originPoint = existing is null
                ? new PdfPoint(_frames[index].X + display.X - 3, _frames[index].Y + display.Y - leading / 2 - 2)
                : new PdfPoint(_frames[index].X + display.X - 3, _frames[index].Y + display.Y - 2);

            var box = new PageTextBox
            {
                Page = index,
                Origin = originPoint,
                PointSize = pointSize,
                Ink = ink,
                Replacing = existing,
                FontFamily = TextStamp.Family,
                Foreground = BrushOf(ink),
                CaretBrush = BrushOf(ink),
                // The field's never a panel: blue ring, true to the glyph, nothing behind it.
                Background = Brushes.Transparent,
                BorderBrush = AccentBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2),
                MinHeight = 0,
                MinWidth = PageMargin,
                CornerRadius = new CornerRadius(2),
                AcceptsReturn = true,
                AcceptsTab = false,
                TextWrapping = TextWrapping.NoWrap,
                Text = origin?.Text ?? "",
            };
            // These resource keys override the theme's focused and hover states, so the field
            // keeps a transparent background, the accent border and the ink colour whatever the
            // pointer or focus does.
            box.Resources["TextControlBackgroundFocused"] = Brushes.Transparent;
            box.Resources["TextControlBackgroundPointerOver"] = Brushes.Transparent;
            box.Resources["TextControlBorderBrushFocused"] = AccentBrush;
            box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
            box.Resources["TextControlForegroundFocused"] = BrushOf(ink);
            box.Resources["TextControlForegroundPointerOver"] = BrushOf(ink);
            // Tunnel routing lets this handler see keys before the field does. Ctrl+Enter must be
            // caught before `AcceptsReturn` turns it into a new line. The modifier test is exact
            // equality, so Ctrl+Shift+Enter does not commit.
            box.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Escape discards the edit; Ctrl+Enter commits it.
                    EndTextBox(commit: false);
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.Control)
                {
                    EndTextBox(commit: true);
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);
            // Each change re-measures, so the box widens and grows in height as lines are typed.
            box.TextChanged += (_, _) => InvalidateMeasure();
            _textBox = box;
            Children.Add(box);
            // Clearing the selection stops its outline and handles drawing over the note being
            // edited.
            if (existing is not null) Editor.SelectedAnnotation = null;
            InvalidateMeasure();
            // Focus and select-all are posted at Input priority, so they run after this method
            // returns with the box already among the children.
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                box.SelectAll();
            }, DispatcherPriority.Input);
        }

        /// <summary>Whether the in-place text editor is open.</summary>
        public bool IsTyping => _textBox is not null;

        /// <summary>
        /// Returns at once when no editor is open. The text is normalised to `\n`, and trailing
        /// whitespace is trimmed.
        /// </summary>
        public void EndTextBox(bool commit)
        {
            PageTextBox? box = _textBox;
            if (box is null) return;
            string words = box.Text?.Replace("\r\n", "\n").TrimEnd() ?? "";
            (List<StampContent.Line> lines, PdfRect textRect)? baked = commit && words.Trim().Length > 0 && box.Page < _frames.Length
                ? LaidOutLines(box)
                : null;
            // Teardown happens whether or not the edit is kept. The box is unhooked and removed,
            // layout and painting are refreshed, and focus returns to the canvas.
            _textBox = null;
            Children.Remove(box);
            InvalidateMeasure();
            InvalidateVisual();
            Focus();
            // Nothing is saved on cancel, on a page index past `_frames`, or when the page has no
            // geometry.
            if (!commit || box.Page >= _frames.Length || Geometry(box.Page) is not { } geometry) return;
            if (words.Trim().Length == 0)
            {
                // Cleared text erases the existing note instead of stamping an empty one.
                if (box.Replacing is { } erased) Editor.ReplaceAnnotation(erased, box.Page, null, null);
                return;
            }
            (List<StampContent.Line> editLines, PdfRect editBounds) = baked!.Value;
            // The markup's single rect is the laid-out bounds converted to page space, while the
            // stamp content keeps each line where the editor showed it.
            var markup = new Markup(Markup.Kind.Text, box.Ink)
            {
                Text = words,
                FontSize = box.PointSize,
                Rects = [geometry.ToPage(editBounds)],
            };
            StampContent content = TextStamp.Content(words, editLines);
            if (box.Replacing is { } replaced) Editor.ReplaceAnnotation(replaced, box.Page, markup, content);
            else Editor.Add(markup, box.Page, content);
        }

        /// <summary>
        /// The typed lines laid out at the stamp's geometry, in painting space — the same
        /// point-size times leading the stamp renders — and their bounding box, computed along
        /// the way.
        /// </summary>
        private (List<StampContent.Line> lines, PdfRect textRect) LaidOutLines(PageTextBox box)
        {
            // All results are relative to the page's frame, which is why the frame origin is
            // subtracted from the box origin.
            PdfRect frame = _frames[box.Page];
            double zoom = Scale;
            double baseline = TextStamp.Baseline * box.PointSize;
            double leading = TextStamp.LineSpacing * box.PointSize;
            string[] text = (box.Text ?? "").Replace("\r\n", "\n").Split('\n');
            // The field's border and padding set the glyphs three view pixels in from its origin.
            double compX = 3 / zoom, compY = 3 / zoom;
            double top = box.Origin.Y + compY - frame.Y;
            double x = box.Origin.X + compX - frame.X;
            var lines = new List<StampContent.Line>();
            double widest = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Empty lines add no stamp line but still advance `i`, so blank lines keep their
                // vertical space.
                if (text[i].Length == 0) continue;
                lines.Add(new StampContent.Line(text[i], new PdfPoint(x, top + i * leading + baseline)));
                widest = Math.Max(widest, TextStamp.Width(text[i], box.PointSize));
            }
            // The box feeds the markup's own rect, not the annotation's appearance, which draws
            // each line where the editor put it.
            var bounds = new PdfRect(x, top, Math.Max(widest, 1), Math.Max(text.Length, 1) * leading);
            return (lines, bounds);
        }

        /// <summary>
        /// Runs during the canvas measure pass and applies the zoom to the paragraph editor before
        /// anything else.
        /// </summary>
        private void MeasureTextBox()
        {
            // The paragraph editor takes the zoom's size before the canvas measures it with the
            // other children.
            _paragraph?.ApplyScale(Scale);
            PageTextBox? box = _textBox;
            if (box is null) return;
            // The typed text rides at the same point size and leading the stamp bakes.
            double fontSize = box.PointSize * Scale;
            box.FontSize = fontSize;
            box.LineHeight = TextStamp.LineSpacing * fontSize;
            string[] lines = (box.Text ?? "").Replace("\r\n", "\n").Split('\n');
            // `Split` always yields at least one element, so `Max` has a value even for empty
            // text.
            double typed = lines.Max(line => TextStamp.Width(line, box.PointSize)) * Scale;
            // The width allows for the widest line plus 6 pixels of border and padding plus one em
            // for the caret, and never drops below `PageMargin`. The height allows one line
            // spacing per line plus the same 6 pixels.
            box.Width = Math.Max(typed + 6 + fontSize, PageMargin);
            box.Height = Math.Max(lines.Length, 1) * TextStamp.LineSpacing * fontSize + 6;
            box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }

        /// <summary>
        /// The paragraph editor is arranged first, then the text box is placed at its frame-offset
        /// origin mapped to view space, at its measured size.
        /// </summary>
        private void ArrangeTextBox()
        {
            ArrangeParagraphEditor();
            PageTextBox? box = _textBox;
            if (box is null) return;
            Point origin = ViewPoint(box.Origin);
            box.Arrange(new Rect(origin, box.DesiredSize));
        }

        // MARK: - The note editor

        /// <summary>Opens the note editor in a popup card anchored at the note.</summary>
        private void EditNote(int index, PdfPoint display, PageAnnotation? existing)
        {
            // The anchor is an 18-unit square at the click, mapped to view space. The popup hangs
            // from its top-right corner and grows down and to the right.
            Rect anchor = ViewRect(new PdfRect(_frames[index].X + display.X, _frames[index].Y + display.Y,
                18, 18));
            // The note field is fixed at 260×140 with wrapping, and scrolls vertically when the
            // text outgrows it.
            var text = new TextBox
            {
                Text = existing?.Contents ?? "",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Width = 260,
                Height = 140,
            };
            ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
            Border card = new()
            {
                Child = text,
                Padding = new Thickness(8),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Background = AppTheme.Brush("PdfCardBrush"),
                BorderBrush = AppTheme.Brush("PdfCardStrokeBrush"),
            };
            var popup = new Popup
            {
                Child = card,
                PlacementTarget = this,
                Placement = PlacementMode.AnchorAndGravity,
                PlacementAnchor = PopupAnchor.TopRight,
                PlacementGravity = PopupGravity.BottomRight,
                PlacementRect = anchor,
                IsLightDismissEnabled = true,
            };
            // Escape drops the edit; Ctrl+Enter, or a click away from the card, keeps it. Tunnel
            // routing sees Enter before the field takes it as a new line.
            bool cancelled = false;
            // Unlike the text box, Ctrl+Enter here is tested with `HasFlag`, so extra modifiers
            // held with Ctrl still save.
            text.AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Escape sets `cancelled` before closing, because the shared `Closed` handler
                    // reads it to decide whether to save.
                    cancelled = true;
                    popup.IsOpen = false;
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    popup.IsOpen = false;
                    e.Handled = true;
                }
            }, RoutingStrategies.Tunnel);
            // Every way the popup closes ends here, Escape, Ctrl+Enter and light dismiss alike.
            // Only a cancel or a page without geometry skips the save.
            popup.Closed += (_, _) =>
            {
                // The popup is taken back out of the canvas children and focus returns to the
                // canvas before anything is saved.
                Children.Remove(popup);
                Focus();
                if (cancelled || Geometry(index) is not { } geometry) return;
                // A new note goes on the anchor square; an existing one keeps its place.
                Editor.SaveNote(index, geometry.ToPage(new PdfRect(display.X, display.Y, 18, 18)), existing, text.Text ?? "");
            };
            // The popup joins the canvas children before opening, so it sits in the canvas's
            // logical tree while shown.
            Children.Add(popup);
            popup.IsOpen = true;
            // The caret is placed at the end of existing text instead of selecting it all, as the
            // text box does.
            Dispatcher.UIThread.Post(() =>
            {
                text.Focus();
                text.CaretIndex = text.Text?.Length ?? 0;
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// Three translucent black brushes whose alpha falls from 40 to 22 to 10 of 255.
        /// </summary>
        private static readonly IBrush[] ShadowBrushes =
        [
            new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(40, 0, 0, 0)),
            new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(22, 0, 0, 0)),
            new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(10, 0, 0, 0)),
        ];

        /// <summary>
        /// Search hits use yellow at about 40% alpha (102/255); the current hit uses stronger
        /// orange at about 50% (128/255).
        /// </summary>
        private static readonly IBrush SearchBrush =
            new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(102, 255, 214, 10));

        private static readonly IBrush CurrentSearchBrush =
            new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(128, 255, 149, 0));

        /// <summary>
        /// The mark fill is a red at alpha 46 of 255, about 18%, outlined in the same red at full
        /// strength and 1.5 pixels wide.
        /// </summary>
        private static readonly IBrush MarkFill =
            new ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(46, 235, 51, 46));

        private static readonly IPen MarkOutline =
            new ImmutablePen(new ImmutableSolidColorBrush(Avalonia.Media.Color.FromRgb(235, 51, 46)), 1.5);

        // MARK: - The children container

        private sealed class ChildList : IEnumerable<Control>
        {
            /// <summary>
            /// Each added control is mirrored into the owner's logical and visual children, and
            /// each change invalidates the owner's measure. `Add` does not check for duplicates.
            /// </summary>
            private PagesCanvas _owner;

            private readonly List<Control> _items;

            public ChildList(PagesCanvas owner) { _owner = owner; _items = new(); }

            public void Add(Control child)
            {
                _items.Add(child);
                _owner.LogicalChildren.Add(child);
                _owner.VisualChildren.Add(child);
                _owner.InvalidateMeasure();
            }

            public void Remove(Control child)
            {
                // `Remove` touches the trees only for a control this list holds. It undoes the two
                // trees in the reverse of `Add`'s order.
                if (!_items.Remove(child)) return;
                _owner.VisualChildren.Remove(child);
                _owner.LogicalChildren.Remove(child);
                _owner.InvalidateMeasure();
            }

            /// <summary>
            /// The enumerator walks a snapshot copy, so callers can add or remove children while
            /// iterating.
            /// </summary>
            public IEnumerator<Control> GetEnumerator() => _items.ToList().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// The in-place paragraph editor — a multi-line text box over a page that already has a
        /// text layer, holding the cover that paints over the lines it replaces.
        /// </summary>
        private sealed partial class ParagraphEditor : Border
        {
            private readonly PdfPoint _anchor;
            private readonly double _wrapWidth;
            /// <summary>
            /// Three of the editor's fields are read-only, including `_wrapWidth`, `_keepsWidth`
            /// and the `Inset` constant of 2.
            /// </summary>
            private const double Inset = 2;
            private readonly bool _keepsWidth;

            private readonly FontFace _face;
            private bool _busy;

            public int Page { get; }
            public ObreVia.Engine.Text.TextBlock Block { get; }
            public TextBox Box { get; }
            public IBrush Cover { get; }
            public PdfRect Covered { get; }
            public string OriginalText { get; }

            public event Action<bool>? CommitRequested;

            /// <summary>
            /// `IsBusy` ties `_busy` to the box. While it is true, the text can't be edited and the
            /// box shows at 0.6 opacity; setting it false restores both.
            /// </summary>
            public bool IsBusy
            {
                get => _busy;
                set
                {
                    _busy = value;
                    Box.IsReadOnly = value;
                    Box.Opacity = value ? 0.6 : 1;
                }
            }
        }
    }
}
