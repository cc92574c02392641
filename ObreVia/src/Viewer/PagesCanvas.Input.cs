/*
 * Handles the page canvas's input: it picks the pointer cursor, routes keys and typed text either
 * to a focused form field or to viewer navigation, builds the right-click menu, and drives
 * redaction gestures. A redaction drag runs as RedactDown, then RedactMove, then RedactUp, sharing
 * the `_drag` state that DrawRedactionMarks also reads to draw the rubber band. Pdfium queries go
 * through Pdfium.TryRun. When Pdfium is busy, the cursor is left unchanged and the drawing of
 * marks is retried later. A focused form field takes keyboard, text, clipboard and copy input
 * ahead of the document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.Engine.Pdfium;
using ObreVia.Foundation;
using ObreVia.MarkupTools;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Redaction;
using ObreVia.Engine.Text;
using ObreVia.Resources;

namespace ObreVia.Viewer;

/// <summary>The scrollable reading surface: pages stacked with editing gestures.</summary>
public sealed partial class PagesCanvas : Control, IEditorCanvas
{
    /// <summary>
    /// Top handles move the MinY edge and Bottom handles the MaxY edge (in display space MinY is
    /// the top); the anchors below follow the same pairing.
    /// </summary>
    private static PdfRect Resize(Handle handle, PdfRect rect, PdfPoint delta, bool keepAspect)
    {
        // The four edges start from the original rectangle, and each handle moves the two edges
        // that meet at its corner by the drag delta.
        var left = rect.MinX;
        var right = rect.MaxX;
        var top = rect.MinY;
        var bottom = rect.MaxY;

        switch (handle)
        {
            case Handle.TopLeft:
                left += delta.X;
                top += delta.Y;
                break;
            case Handle.TopRight:
                right += delta.X;
                top += delta.Y;
                break;
            case Handle.BottomLeft:
                left += delta.X;
                bottom += delta.Y;
                break;
            default:
                right += delta.X;
                bottom += delta.Y;
                break;
        }

        // Min/Max normalise a handle dragged past the opposite edge, and each side is kept at
        // least 6 units. For example, left 10, right 50 and a BottomRight delta.X of -70 give
        // right -20, so x is -20 and width is 30.
        var resized = new PdfRect(Math.Min(left, right), Math.Min(top, bottom), Math.Max(Math.Abs(right - left), 6), Math.Max(Math.Abs(bottom - top), 6));

        // Aspect locking needs a positive original size, because the ratio divides by the height.
        if (keepAspect && rect.Width > 0 && rect.Height > 0)
        {
            var ratio = rect.Width / rect.Height;
            // The wider of the two readings wins, so the box grows to cover the drag in both
            // directions. For example, a ratio of 2 and a resized size of 40×30 give width max(40,
            // 60) = 60 and height 30.
            var width = Math.Max(resized.Width, resized.Height * ratio);
            var height = width / ratio;
            // The anchor is the corner opposite the dragged handle. It stays fixed while the
            // aspect-locked box is rebuilt from it.
            var anchor = handle switch
            {
                Handle.TopLeft => new PdfPoint(rect.MaxX, rect.MaxY),
                Handle.TopRight => new PdfPoint(rect.MinX, rect.MaxY),
                Handle.BottomLeft => new PdfPoint(rect.MaxX, rect.MinY),
                _ => new PdfPoint(rect.MinX, rect.MinY),
            };
            // Left handles grow the box leftwards from the anchor and top handles grow it towards
            // MinY. The other handles extend from the anchor in the positive direction.
            var x = handle is Handle.TopLeft or Handle.BottomLeft ? anchor.X - width : anchor.X;
            var y = handle is Handle.TopLeft or Handle.TopRight ? anchor.Y - height : anchor.Y;
            resized = new PdfRect(x, y, width, height);
        }

        return resized;
    }

    private void UpdateCursor(Point view)
    {
        // In EditText mode with no paragraph open, hover tracking runs instead of the normal
        // cursor logic. Passing null when off a page clears the hover, and the I-beam appears only
        // over a block with no Problem.
        if (Editor.Tool == Tool.EditText && _paragraph is null)
        {
            EditTextHover(PageAt(view) is null ? null : view);
            Cursor = _hoverBlock is { Block.Problem: null } ? Cursors.IBeam : Cursors.Arrow;
            return;
        }

        // Outside the Ready state, or off any page, the cursor is always the arrow.
        if (Editor.State != DocumentEditor.EditorState.Ready || PageAt(view) is not { } index || PagePoint(view, index) is not { } point)
        {
            Cursor = Cursors.Arrow;
            return;
        }

        Cursor value;
        var tool = Editor.Tool;

        if (tool == Tool.Pen)
        {
            Cursor = Cursors.Pen;
            return;
        }

        if (Tools.IsShape(tool) || tool == Tool.Note)
        {
            Cursor = Cursors.Cross;
            return;
        }

        if (tool == Tool.Text)
        {
            Cursor = Cursors.IBeam;
            return;
        }

        // The remaining checks query Pdfium, and their order sets precedence: text marks and
        // redaction, then resize handles, then annotations, form fields, links and text. If TryRun
        // fails or returns null, the current cursor stays as it is.
        if (Pdfium.TryRun(() =>
        {
            if (Tools.IsTextMark(tool) || tool == Tool.Redact)
            {
                // In text-mark and redaction modes the cursor shows whether a press would start a
                // text drag (a character within tolerance 4) or an area drag.
                return Editor.Pdf.CharacterIndex(index, point, 4) is null ? Cursors.Cross : Cursors.IBeam;
            }

            // Over a selected annotation's handles: a resize cursor.
            if (Editor.SelectedAnnotation is { } selection && selection.Page == index && selection.Annotation.CanResize
                && Geometry(index) is { } geometry)
            {
                // Inset with negative values grows the drawn rectangle outward by two Hairline
                // units before the handle rectangles are tested against it.
                var drawn = geometry.ToDisplay(selection.Annotation.Rect).Inset(-2 * Hairline, -2 * Hairline);
                var displayed = DisplayPoint(view, index);

                foreach (Handle grip in Enum.GetValues<Handle>())
                {
                    if (HandleRect(grip, drawn, 14 * Hairline).Contains(displayed))
                    {
                        // The TopLeft and BottomRight handles share the NW–SE diagonal, and the
                        // other two use NE–SW.
                        return grip is Handle.TopLeft or Handle.BottomRight ? Cursors.SizeNWSE : Cursors.SizeNESW;
                    }
                }
            }

            if (Editor.Annotation(index, point) is { } under)
            {
                return under.CanMove ? Cursors.SizeAll : Cursors.Arrow;
            }

            // Over a form field: the pointer motion goes to the form, and the cursor is left as is.
            if (Form is { } form && form.FieldType(index, point) is not null)
            {
                form.MouseMoved(index, point, Modifiers());
                // Returning null makes the outer condition skip the assignment, so the form
                // field's own cursor handling is not overwritten.
                return null;
            }

            if (Editor.Pdf.Link(index, point) is not null)
            {
                return Cursors.Hand;
            }

            return Editor.Pdf.CharacterIndex(index, point, 4) is null ? Cursors.Arrow : Cursors.IBeam;
        }, out value) && value is not null)
        {
            Cursor = value;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Modifiers are recorded before any early return, so every key event updates `_keys`,
        // including handled ones.
        _keys = e.KeyModifiers;

        // Only unhandled events raised on the canvas itself are acted on, which leaves child
        // controls' keys alone.
        if (e.Handled || !ReferenceEquals(e.Source, this))
        {
            return;
        }

        var key = e.Key;
        var modifiers = e.KeyModifiers;

        // While a form field has focus, every key path ends in a return here, so viewer shortcuts
        // such as arrows or Space never fire.
        if (Form is { FocusedPage: { } formPage })
        {
            if (modifiers == KeyModifiers.Control)
            {
                switch (key)
                {
                    case Key.A:
                        Form.SelectAll(formPage);
                        e.Handled = true;
                        return;
                    // Cut copies the selection and then sends Delete to erase it. The event is
                    // marked handled even when nothing is selected.
                    case Key.C or Key.X:
                        if (Form.SelectedText(formPage) is { Length: > 0 } selected)
                        {
                            TrySetClipboard(selected);

                            if (key == Key.X)
                            {
                                // Modifiers are passed as 0 so the field sees a plain Delete, not
                                // Control+Delete.
                                Form.Key(VirtualKey(Key.Delete), formPage, 0);
                            }
                        }

                        e.Handled = true;
                        return;
                    case Key.V:
                        if (TryGetClipboardText() is { Length: > 0 } text)
                        {
                            Form.Insert(text, formPage);
                        }

                        e.Handled = true;
                        return;
                }
            }

            if (key == Key.Escape)
            {
                Form.EndEditing();
                e.Handled = true;
                return;
            }

            // Only these editing and navigation keys are forwarded. Printable characters reach the
            // field through OnTextInput, and other keys stay unhandled.
            if (key is Key.Back or Key.Tab or Key.Enter or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete)
            {
                Form.Key(VirtualKey(key), formPage, Modifiers());
                e.Handled = true;
            }

            return;
        }

        // The Escape cases are tried in order, so a pending placement is cancelled first, then a
        // certificate placement, then the tool and selection cascade.
        switch (key)
        {
            case Key.Escape when Editor.Placement is not null:
                Editor.Placement = null;
                break;
            case Key.Escape when Editor.CertificatePlacement is not null:
                // A box being dragged for certificate placement is ended before the placement is
                // cleared, so no drag outlives it.
                if (_drag is Drag.PlacingBox)
                {
                    EndDrag();
                }

                Editor.CertificatePlacement = null;
                break;
            case Key.Escape:
                // Each Escape press undoes one level: the tool returns to Select, then the
                // annotation is deselected, then the text selection is cleared. With nothing left,
                // the key is left unhandled.
                if (Editor.Tool != Tool.Select)
                {
                    Editor.Tool = Tool.Select;
                }
                else if (Editor.SelectedAnnotation is not null)
                {
                    Editor.SelectedAnnotation = null;
                }
                else if (Editor.TextSelection is not null)
                {
                    Editor.TextSelection = null;
                }
                else
                {
                    return;
                }

                break;
            case Key.Delete or Key.Back when Editor.SelectedAnnotation is not null:
                Editor.RemoveSelectedAnnotation();
                break;
            case Key.Up:
                LineUp();
                break;
            case Key.Down:
                LineDown();
                break;
            // Left and Right turn pages when the document fits horizontally (scaled width within
            // the viewport plus 1 pixel) or Control is held. Otherwise the later cases scroll
            // sideways.
            case Key.Left when _docWidth * Scale <= _viewport.Width + 1 || modifiers == KeyModifiers.Control:
                Editor.ShowPage(Editor.CurrentPage - 1);
                break;
            case Key.Right when _docWidth * Scale <= _viewport.Width + 1 || modifiers == KeyModifiers.Control:
                Editor.ShowPage(Editor.CurrentPage + 1);
                break;
            case Key.Left:
                LineLeft();
                break;
            case Key.Right:
                LineRight();
                break;
            case Key.PageUp:
                PageUp();
                break;
            case Key.PageDown:
                PageDown();
                break;
            case Key.Space:
                // Space scrolls forward a page, and Shift+Space scrolls back.
                ScrollPage(!modifiers.HasFlag(KeyModifiers.Shift));
                break;
            case Key.Home:
                ScrollTo(_offset.X, 0);
                break;
            case Key.End:
                // double.MaxValue asks for the furthest vertical offset, which reaches the end of
                // the document.
                ScrollTo(_offset.X, double.MaxValue);
                break;
            default:
                // Unmatched keys return before the event is marked handled, so they can bubble
                // onward.
                return;
        }

        e.Handled = true;
    }

    // The field editor speaks FPDF_KEY_* codes, not Avalonia keys.
    private static int VirtualKey(Key key) => key switch
    {
        Key.Back => 8,
        Key.Tab => 9,
        Key.Enter => 13,
        Key.Escape => 27,
        Key.End => 35,
        Key.Home => 36,
        Key.Left => 37,
        Key.Up => 38,
        Key.Right => 39,
        Key.Down => 40,
        Key.Delete => 46,
        _ => 0,
    };

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);

        // Text is accepted only while a form field has focus on some page, and only if the event
        // is unhandled and aimed at the canvas.
        if (e.Handled || !ReferenceEquals(e.Source, this) || Form?.FocusedPage is not { } editorPage || e.Text is null)
        {
            return;
        }

        // Control characters are dropped because Back, Tab and Enter already reach the field from
        // OnKeyDown, through FormFill.Key (key and character). If nothing printable remains, nothing is inserted.
        var text = new string([.. e.Text.Where(c => !char.IsControl(c))]);

        // Input made only of control characters, such as a lone Enter, inserts nothing and stays
        // unhandled.
        if (text.Length == 0)
        {
            return;
        }

        Form.Insert(text, editorPage);
        e.Handled = true;
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);

        // The check is posted to the UI thread so it runs after focus has moved and the newly
        // focused element can be read.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

            // Focus moving into a menu, such as this canvas's context menu, or staying inside the
            // canvas keeps the field in editing mode.
            if (focused is MenuItem or Avalonia.Controls.ContextMenu || IsKeyboardFocusWithin)
            {
                return;
            }

            Form?.EndEditing();
        });
    }

    /// Puts text on the platform clipboard.
    public void TrySetClipboard(string text)
    {
        Clipboards.SetText(this, text);
    }

    private string? TryGetClipboardText()
    {
        return Clipboards.GetText(this);
    }

    /// Copies the current text selection — a focused form field's selection first, else the
    /// document's selected text. Returns whether anything was copied.
    public bool CopySelection()
    {
        // A focused form field takes precedence even when its selection is empty. In that case
        // this returns false without falling back to the document's selection.
        if (Form is { FocusedPage: { } formPage } form)
        {
            var selected = form.SelectedText(formPage);

            if (selected.Length > 0)
            {
                TrySetClipboard(selected);
            }

            return selected.Length > 0;
        }

        if (Editor.SelectedText is { Length: > 0 } text)
        {
            TrySetClipboard(text);
            return true;
        }

        return false;
    }

    private void ContextMenuRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (e.Handled || Editor.State != DocumentEditor.EditorState.Ready)
        {
            return;
        }

        // Handling the event before building the menu stops other handlers from opening their own
        // menu for the same click.
        e.Handled = true;

        // Right-clicking over a redaction mark selects that mark, so the menu offers to remove it.
        if (e.TryGetPosition(this, out var point) && RedactionMarkAt(point) is { } marked)
        {
            Editor.SelectedAnnotation = marked;
        }

        var menu = new ContextMenu();

        // A selected annotation gets a single remove entry; for a redaction mark it reads as
        // removing the mark.
        if (Editor.SelectedAnnotation is { } annotation)
        {
            // Locked annotations still get the entry, but it is created disabled.
            var removeLabel = annotation.Annotation.IsRedactionMark ? Strings.Redact_RemoveMark : Strings.Options_Delete;

            Add(menu, removeLabel, "Delete", !annotation.Annotation.IsLocked, Editor.RemoveSelectedAnnotation);
        }
        else
        {
            // Copy and the markup and redaction entries need a text selection, while Select All is
            // always enabled.
            var selectable = Editor.TextSelection is not null;

            Add(menu, Strings.Edit_Copy, "Ctrl+C", selectable, () => CopySelection());
            Add(menu, Strings.Edit_SelectAll, "Ctrl+A", true, SelectAllText);
            menu.Items.Add(new Separator());
            Add(menu, Strings.Tools_HighlightSelection, "Ctrl+Shift+H", selectable, Highlight);
            Add(menu, Strings.Tools_UnderlineSelection, null, selectable, () => Editor.MarkSelectedText(Markup.Kind.Underline));
            Add(menu, Strings.Tools_StrikeSelection, null, selectable, () => Editor.MarkSelectedText(Markup.Kind.Strikeout));
            menu.Items.Add(new Separator());
            Add(menu, Strings.Redact_MarkSelection, null, selectable, Editor.MarkSelectionForRedaction);
        }

        // The selection rectangle, or null, is passed so the menu can be placed relative to what
        // is selected.
        MenuPlacement.OpenContext(menu, this, e, SelectionViewRect());
    }

    /// The selection's rectangle in control coordinates, for placing the context menu — the
    /// selected annotation's drawn rectangle, or the union of the text selection's per-line
    /// rectangles. <c>null</c> when nothing is selected.
    internal Rect? SelectionViewRect()
    {
        // The page index is checked against `_frames` before it is used to read a frame.
        if (Editor.SelectedAnnotation is { } annotation && annotation.Page < _frames.Length
            && Geometry(annotation.Page) is { } annotationGeometry)
        {
            var frame = _frames[annotation.Page];
            // Adding the frame origin moves page display coordinates into document coordinates
            // before ViewRect converts them to the control.
            var drawn = annotationGeometry.ToDisplay(annotation.Annotation.Rect).Offset(frame.X, frame.Y);

            return ViewRect(drawn);
        }

        if (Editor.TextSelection is { Rects.Count: > 0 } textSelection && textSelection.Page < _frames.Length
            && Geometry(textSelection.Page) is { } textGeometry)
        {
            var frame = _frames[textSelection.Page];
            Rect? union = null;

            foreach (var line in textSelection.Rects)
            {
                var rect = ViewRect(textGeometry.ToDisplay(line).Offset(frame.X, frame.Y));
                // The first line rectangle seeds the union, and each later line widens it.
                union = union is { } previous ? previous.Union(rect) : rect;
            }

            return union;
        }

        return null;
    }

    private void RedactDown(int index, PdfPoint display, PdfPoint point)
    {
        // Any annotation selection is cleared so the redaction drag works on text or area alone.
        Editor.SelectedAnnotation = null;

        // A press within tolerance 4 of a character starts a text drag anchored on it, with a
        // one-character selection. Otherwise an area drag starts with start and current at the
        // same display point.
        if (Editor.Pdf.CharacterIndex(index, point, 4) is { } character)
        {
            _drag = new Drag.RedactingText(index, character);
            Select(index, character, character);
        }
        else
        {
            _drag = new Drag.RedactingArea(index, display, display);
        }
    }

    private void RedactMove(Point view)
    {
        switch (_drag)
        {
            case Drag.RedactingText(var index, var anchor):
            {
                // NearestCharacterIndex lets the selection keep extending when the pointer sits
                // between or beyond characters.
                if (PagePoint(view, index) is { } point && Editor.Pdf.NearestCharacterIndex(index, point) is { } nearest)
                {
                    Select(index, anchor, nearest);
                }

                break;
            }
            case Drag.RedactingArea area:
                // Only the current corner moves. Redrawing lets DrawRedactionMarks show the
                // updated rubber band.
                _drag = area with { Current = DisplayPoint(view, area.Page) };
                InvalidateVisual();
                break;
        }
    }

    private void RedactUp(Drag drag)
    {
        switch (drag)
        {
            // A text drag marks only when a selection exists at release.
            case Drag.RedactingText when Editor.TextSelection is not null:
                Editor.MarkSelectionForRedaction();
                break;
            // The page-count check keeps PageSizes indexed within range.
            case Drag.RedactingArea area when Geometry(area.Page) is { } geometry && area.Page < Editor.PageCount:
            {
                var size = Editor.PageSizes[area.Page];
                // Bounds makes the rectangle independent of drag direction, and the intersection
                // clips it to the page's width and height.
                var selected = PdfRect.Bounds([area.Start, area.Current])
                    .Intersection(new PdfRect(0, 0, size.Width, size.Height));

                // Tiny areas are dropped: both sides must exceed 3 units. For example, a click
                // without movement gives 0×0 and marks nothing.
                if (!selected.IsNull && selected.Width > 3 && selected.Height > 3)
                {
                    Editor.MarkForRedaction([new RedactionArea(area.Page, geometry.ToPage(selected))]);
                }

                break;
            }
        }
    }

    /// The redaction mark under the pointer, if any — right-click over one selects it for
    /// removal. Searches the redaction marks on the pointed page, topmost first.
    internal AnnotationSelection? RedactionMarkAt(Point view)
    {
        if (Editor.State != DocumentEditor.EditorState.Ready || PageAt(view) is not { } index || PagePoint(view, index) is not { } point)
        {
            return null;
        }

        // Reversing the list checks the last mark first, which is treated as topmost.
        var mark = Editor.RedactionMarksOn(index).Reverse().FirstOrDefault(annotation => annotation.Rect.Contains(point));

        return mark is null ? null : new AnnotationSelection(index, mark);
    }

    private void DrawRedactionMarks(DrawingContext dc, int index, PdfRect frame, PageGeometry geometry)
    {
        // While Pdfium is busy, try again shortly.
        if (Pdfium.TryRun(() => Editor.RedactionMarksOn(index).Select(mark => mark.Rect).ToList(), out var marks))
        {
            foreach (var rect in marks)
            {
                DrawMark(dc, ViewRect(geometry.ToDisplay(rect).Offset(frame.X, frame.Y)));
            }
        }
        else
        {
            // While Pdfium is busy the stored marks are skipped this frame, and a redraw is
            // scheduled 120 ms later to try again.
            Avalonia.Threading.DispatcherTimer.RunOnce(InvalidateVisual, TimeSpan.FromMilliseconds(120));
        }

        // The in-progress area drag is drawn only on its own page, after the stored marks.
        if (_drag is Drag.RedactingArea area && area.Page == index)
        {
            DrawMark(dc, ViewRect(PdfRect.Bounds([area.Start, area.Current]).Offset(frame.X, frame.Y)));
        }
    }

    /// Draws a redaction mark's fill and outline.
    private static void DrawMark(DrawingContext dc, Rect rect)
    {
        // The outline is drawn after the fill so it stays visible on top.
        dc.FillRectangle(MarkFill, rect);
        dc.DrawRectangle(null, MarkOutline, rect);
    }

    /// A brush in the app theme's accent colour.
    private static IBrush AccentBrush => new ImmutableSolidColorBrush(AppTheme.AccentColor);

    private static IBrush BrushOf(Rgba color, double alpha = 1)
    {
        // Alpha scales the colour's own opacity byte. For example, opacity 255 with alpha 0.5
        // gives 127.5, which the byte cast truncates to 127.
        var (red, green, blue, opacity) = color.Bytes;
        return new ImmutableSolidColorBrush(Color.FromArgb((byte)(opacity * alpha), (byte)red, (byte)green, (byte)blue));
    }

    private Point View(PdfPoint display, PdfRect frame)
    {
        // The display point is offset by the page frame's origin into document coordinates, then
        // ViewPoint converts it to the control.
        return ViewPoint(new PdfPoint(frame.X + display.X, frame.Y + display.Y));
    }
}
