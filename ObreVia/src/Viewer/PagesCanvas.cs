/*
 * Turns pointer presses, moves and releases into edits. PointerDown picks an action from the
 * editor state and the current tool and records it in _drag. PointerMove updates that drag, either
 * by replacing the record or by appending ink points. PointerUp takes the finished drag, clears it
 * and commits the result through Editor. Mouse capture and _autoscroll start when a press leaves a
 * drag and stop in EndDrag or on capture loss. A link found under a Select press is kept in
 * _pendingLink and followed on release only if no drag or text selection came of it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ObreVia.Document;
using ObreVia.Engine;
using ObreVia.MarkupTools;

namespace ObreVia.Viewer;

/// <summary>
/// Multi-page display surface. Routes pointer events through a drag state machine to
/// select text and create/move/resize markup and redactions.
/// </summary>
public sealed partial class PagesCanvas : Control, IEditorCanvas
{
    /// <summary>
    /// Returns false when the editor isn't Ready or the press misses every page, and true
    /// otherwise. A press while a paragraph or text box editor is open only commits that editor and
    /// does nothing else.
    /// </summary>
    public bool PointerDown(Point view, int clickCount)
    {
        if (Editor.State != DocumentEditor.EditorState.Ready) return false;
        _lastMouse = view;

        // A click first closes any open editor.
        if (_paragraph is not null) { EndParagraphEditor(true); return true; }
        if (_textBox is not null) { EndTextBox(true); return true; }

        // Both the page index and the page-space point must resolve. A press off the pages ends
        // form editing and clears both the text and annotation selections.
        if (PageAt(view) is not { } index || PagePoint(view, index) is not { } point)
        {
            Form?.EndEditing();
            Editor.TextSelection = null;
            Editor.SelectedAnnotation = null;
            return false;
        }

        // point is in page space and is used for hit tests against the document. display is in
        // display space and is stored in drag records, which later convert it with
        // geometry.ToPage.
        var display = DisplayPoint(view, index);
        // A pending signature is placed at once, centred on the press. A certificate placement
        // instead starts a PlacingBox drag, and the box is only signed on release.
        if (Editor.Placement is { } sig) { Editor.PlaceSignature(sig, index, PlacementRect(sig, display)); _hover = null; return true; }
        if (Editor.CertificatePlacement is not null) { _hover = null; _drag = new Drag.PlacingBox(index, display, display); CaptureMouse(); _autoscroll.Start(); return true; }

        switch (Editor.Tool)
        {
            case Tool.Select:
                SelectDown(clickCount, index, display, point);
                break;

            case Tool.Highlight or Tool.Underline or Tool.Strikeout:
            {
                // The ! assumes MarkupKind yields a value for these three tools.
                var kind = Tools.MarkupKind(Editor.Tool)!.Value;
                Editor.SelectedAnnotation = null;
                // On a character (tolerance argument 4), the drag selects text for markup. Off
                // text, it marks a rectangular area instead.
                if (Editor.Pdf.CharacterIndex(index, point, 4) is { } character)
                {
                    _drag = new Drag.SelectingText(index, character, kind);
                    Select(index, character, character);
                }
                else _drag = new Drag.MarkingArea(index, display, display, kind);
                break;
            }

            case Tool.Pen:
                Editor.SelectedAnnotation = null;
                _drag = new Drag.DrawingInk(index, [point]);
                break;

            case Tool.Rectangle or Tool.Oval or Tool.Line or Tool.Arrow:
                Editor.SelectedAnnotation = null;
                _drag = new Drag.DrawingShape(index, Editor.Tool, display, display);
                break;

            case Tool.Text:
                Editor.SelectedAnnotation = null;
                BeginTextBox(index, display, null);
                break;

            case Tool.Note:
                Editor.SelectedAnnotation = null;
                EditNote(index, display, null);
                break;

            case Tool.EditText:
                Editor.SelectedAnnotation = null;
                EditTextDown(view);
                break;

            case Tool.Redact:
                RedactDown(index, display, point);
                break;
        }

        // Capture and autoscroll start for whichever branch left a drag, including those set
        // inside SelectDown, EditTextDown or RedactDown.
        if (_drag is not null) { CaptureMouse(); _autoscroll.Start(); }
        return true;
    }

    /// <summary>
    /// Checks in priority order: resize handles of the selected annotation, then any annotation
    /// hit, then form fields, then links and text. Nothing happens if the page has no geometry.
    /// </summary>
    private void SelectDown(int clickCount, int index, PdfPoint display, PdfPoint point)
    {
        if (Geometry(index) is not { } geometry) return;

        // Resize handles of an already-selected annotation take precedence.
        if (Editor.SelectedAnnotation is { Page: var page } selected && page == index && selected.Annotation.CanResize)
        {
            // The negative inset grows the bounds by two hairlines on every side, so handles sit
            // just outside the annotation. Each handle is a square 14 hairlines wide, and the
            // first handle containing the press wins.
            var bounds = geometry.ToDisplay(selected.Annotation.Rect).Inset(-2 * Hairline, -2 * Hairline);
            foreach (var handle in Enum.GetValues<Handle>())
            {
                if (HandleRect(handle, bounds, 14 * Hairline).Contains(display))
                {
                    _drag = new Drag.Transforming(index, selected.Annotation, handle, display, selected.Annotation.Rect);
                    return;
                }
            }
        }

        if (Editor.Annotation(index, point) is { } hit)
        {
            Editor.TextSelection = null;
            Form?.EndEditing();
            Editor.SelectedAnnotation = new AnnotationSelection(index, hit);
            // A double-click reopens a text annotation's box or a note's editor. A single click on
            // a movable annotation starts a move, shown by the null handle.
            if (clickCount == 2)
            {
                if (hit.Markup?.Type == Markup.Kind.Text)
                {
                    BeginTextBox(index, geometry.ToDisplay(hit.Rect).Origin, hit);
                }
                else if (hit.IsNote)
                {
                    EditNote(index, geometry.ToDisplay(hit.Rect).Origin, hit);
                }
            }
            else if (hit.CanMove)
            {
                _drag = new Drag.Transforming(index, hit, null, display, hit.Rect);
            }
            return;
        }
        Editor.SelectedAnnotation = null;

        // Form fields take the mouse down; the drag continues inside the field.
        if (Form is { } form && form.FieldType(index, point) is not null)
        {
            Editor.TextSelection = null;
            // FormWillEdit is called only when no field has focus yet, that is, when form editing
            // first begins.
            if (form.FocusedPage is null) Editor.FormWillEdit();
            form.MouseDown(index, point, Modifiers(), clickCount);
            _drag = new Drag.Form(index);
            return;
        }
        Form?.EndEditing();

        // A link is followed on release if released without moving; otherwise this is a text selection.
        _pendingLink = Editor.Pdf.Link(index, point);

        if (Editor.Pdf.CharacterIndex(index, point, 4) is { } character)
        {
            if (clickCount == 2)
            {
                var word = Editor.Pdf.WordRange(index, character);
                Editor.TextSelection = new TextSelection(index, word, Editor.Pdf.TextRects(index, word));
                _pendingLink = null;
            }
            else
            {
                Editor.TextSelection = null;
                _drag = new Drag.SelectingText(index, character, null);
            }
        }
        else
        {
            Editor.TextSelection = null;
            // With no drag, the release reaches the null case in PointerUp, which follows any
            // pending link.
            _drag = null;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _keys = e.KeyModifiers;
        _pointerInside = true;
        PointerMove(e.GetPosition(this));
    }

    public void PointerMove(Point view)
    {
        _lastMouse = view;

        switch (_drag)
        {
            case Drag.SelectingText(var page, var anchor, _):
                // Uses the nearest character rather than a tolerance hit, so dragging across gaps
                // still extends the selection. Any extension cancels the pending link.
                if (PagePoint(view, page) is { } point && Editor.Pdf.NearestCharacterIndex(page, point) is { } character)
                {
                    Select(page, anchor, character);
                    _pendingLink = null;
                }
                break;

            case Drag.MarkingArea(var page, var start, _, var kind):
                _drag = new Drag.MarkingArea(page, start, DisplayPoint(view, page), kind);
                InvalidateVisual();
                break;

            case Drag.Transforming(var page, var annotation, var handle, var start, _) transforming when Geometry(page) is { } geometry:
                var displayPoint = DisplayPoint(view, page);
                // The delta is measured from the press point and applied to the annotation's
                // original rect on every move, not added up step by step. For example, a press at
                // (100,100) with the pointer now at (110,95) gives (10,-5). Current is stored back
                // in page space.
                var delta = new PdfPoint(displayPoint.X - start.X, displayPoint.Y - start.Y);
                var display = geometry.ToDisplay(annotation.Rect);
                // The flag passed to Resize is true for stamps always, and for other annotations
                // only while Shift is held.
                var displayRect = handle is { } h
                    ? Resize(h, display, delta, annotation.IsStamp || _keys.HasFlag(KeyModifiers.Shift))
                    : display.Offset(delta.X, delta.Y);
                _drag = transforming with { Current = geometry.ToPage(displayRect) };
                InvalidateVisual();
                break;

            case Drag.DrawingInk(var page, var points):
                if (PagePoint(view, page) is not { } inkPoint) break;
                // Points closer than 0.6 hairline to the last one are dropped. The list is changed
                // in place, so the drag record isn't replaced.
                if (points.Count > 0 && points[^1].DistanceTo(inkPoint) < 0.6 * Hairline) break;
                points.Add(inkPoint);
                InvalidateVisual();
                break;

            case Drag.DrawingShape(var page, var tool, var start, _):
                var end = DisplayPoint(view, page);
                if (_keys.HasFlag(KeyModifiers.Shift)) end = Constrained(end, start, tool);
                _drag = new Drag.DrawingShape(page, tool, start, end);
                InvalidateVisual();
                break;

            case Drag.Form(var page):
                if (PagePoint(view, page) is not { } formPoint) break;
                // The left-button flag is added because the button is still held during a form
                // drag.
                Form?.MouseMoved(page, formPoint, Modifiers() | LeftButtonFlag);
                break;

            case Drag.PlacingBox(var page, var start, _):
                _drag = new Drag.PlacingBox(page, start, DisplayPoint(view, page));
                InvalidateVisual();
                break;

            case Drag.RedactingText or Drag.RedactingArea:
                RedactMove(view);
                break;

            default:
                // With no drag and a placement pending, the hover point is tracked for a preview
                // and the cursor becomes a cross.
                if (Editor.Placement is not null || Editor.CertificatePlacement is not null)
                {
                    _hover = view;
                    Cursor = Cursors.Cross;
                    InvalidateVisual();
                }
                else UpdateCursor(view);
                break;
        }
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _pointerInside = false;
        if (_hoverBlock is not null) { _hoverBlock = null; InvalidateVisual(); }   // drop the edit-text highlight when the pointer leaves
        // A redraw is skipped when there was no hover preview to clear.
        if (_hover is null) return;
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>Where a signature of the given shape is placed, centred on the click.</summary>
    public static PdfRect PlacementRect(Sign.Signature signature, PdfPoint point)
    {
        // The aspect ratio is floored at 0.1. For example, an aspect of 3 gives a 180×60
        // signature, initials with an aspect of 2 give 90×45, and an aspect of 0 becomes 0.1,
        // giving 6×60.
        var aspect = Math.Max(signature.AspectRatio, 0.1);
        var width = signature.Type == Sign.Signature.Kind.Initials ? Math.Min(90, 50 * aspect) : Math.Min(180, 60 * aspect);
        var height = width / aspect;
        return new PdfRect(point.X - width / 2, point.Y - height / 2, width, height);
    }

    /// <summary>A standard signature box centred on the click: 200 wide, 56 tall.</summary>
    public static PdfRect StandardSignatureBox(PdfPoint point) =>
        new(point.X - 100, point.Y - 28, 200, 56);

    /// <summary>The signing box for a drag: the dragged rectangle clamped to the page, or the standard box when the drag is too small.</summary>
    public static PdfRect SignatureBox(PdfPoint start, PdfPoint end, PdfSize page)
    {
        var rect = PdfRect.Bounds([start, end]);
        // A drag under 30 wide or 12 tall becomes the standard box, centred on the drag's start
        // rather than its end.
        if (rect.Width < 30 || rect.Height < 12) rect = StandardSignatureBox(start);
        // The size is capped at the page size, then the origin is clamped so the box stays on the
        // page. For example, a standard box from start (590,400) on a 612-wide page begins at X
        // 490 and is clamped to 412.
        var width = Math.Min(rect.Width, page.Width);
        var height = Math.Min(rect.Height, page.Height);
        return new PdfRect(
            Math.Clamp(rect.X, 0, page.Width - width),
            Math.Clamp(rect.Y, 0, page.Height - height),
            width, height);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _keys = e.KeyModifiers;
        // Only left-button releases finish a drag.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        PointerUp(e.GetPosition(this));
    }

    public void PointerUp(Point view)
    {
        // The drag is taken and cleared, with capture released and autoscroll stopped, before
        // anything is committed. _pendingLink is cleared at the end in every case.
        var completed = _drag;
        EndDrag();

        switch (completed)
        {
            case null:
                Follow(_pendingLink);
                break;

            // This case must stay above the plain SelectingText case, because both match markup
            // drags. A release with a selection applies the markup; without one it counts as a
            // click and follows any link.
            case Drag.SelectingText(_, _, { } kind):
                if (Editor.TextSelection is not null) Editor.MarkSelectedText(kind);
                else if (Editor.TextSelection is null) Follow(_pendingLink);
                break;

            case Drag.SelectingText:
                if (Editor.TextSelection is null) Follow(_pendingLink);
                break;

            case Drag.MarkingArea(var page, var start, var current, var kind):
                if (Geometry(page) is not { } geometry) break;
                var displayRect = PdfRect.Bounds([start, current]);
                // Areas of 3 or less in either dimension count as clicks and are discarded. The
                // rect is converted from display to page space.
                if (displayRect.Width > 3 && displayRect.Height > 3)
                {
                    Editor.Add(new Markup(kind, ToolStyles.Style(Editor.Tool).Color) { Rects = [geometry.ToPage(displayRect)] }, page);
                }
                break;

            case Drag.Transforming(var page, var annotation, _, _, var moved):
                var original = annotation.Rect;
                // A total change of 0.5 or less counts as a click and is not committed. The
                // moved rect goes to MoveSelectedAnnotation.
                if (Math.Abs(moved.MinX - original.MinX) + Math.Abs(moved.MinY - original.MinY) +
                    Math.Abs(moved.Width - original.Width) + Math.Abs(moved.Height - original.Height) > 0.5)
                {
                    Editor.MoveSelectedAnnotation(moved);
                }
                break;

            case Drag.DrawingInk(var page, var points):
                // Ink needs at least two points, so a click without movement adds nothing.
                if (points.Count < 2) break;
                var style = ToolStyles.Style(Tool.Pen);
                Editor.Add(new Markup(Markup.Kind.Ink, style.Color) { LineWidth = style.LineWidth, Strokes = [points] }, page);
                break;

            case Drag.DrawingShape(var page, var tool, var start, var current):
                if (Geometry(page) is not { } shapeGeometry || Tools.MarkupKind(tool) is not { } diagramKind)
                {
                    break;
                }
                var shapeStyle = ToolStyles.Style(tool);
                var shape = new Markup(diagramKind, shapeStyle.Color) { LineWidth = shapeStyle.LineWidth };
                if (tool is Tool.Line or Tool.Arrow)
                {
                    // Lines and arrows need a length over 4 display units. Other shapes need both
                    // width and height over 4.
                    if (start.DistanceTo(current) > 4)
                        Editor.Add(shape with { Strokes = [[shapeGeometry.ToPage(start), shapeGeometry.ToPage(current)]] }, page);
                }
                else
                {
                    var rect = PdfRect.Bounds([start, current]);
                    if (rect.Width > 4 && rect.Height > 4)
                        Editor.Add(shape with { Rects = [shapeGeometry.ToPage(rect)] }, page);
                }
                break;

            case Drag.Form(var page):
                if (PagePoint(view, page) is { } formPoint)
                    Form?.MouseUp(page, formPoint, Modifiers());
                break;

            case Drag.PlacingBox(var page, var start, var current):
                // The page index is checked against PageCount before PageSizes is indexed.
                // SignatureBox then clamps the dragged box to that page size.
                if (Editor.CertificatePlacement is { } cert && page < Editor.PageCount)
                    Editor.SignWithCertificate(cert, page, SignatureBox(start, current, Editor.PageSizes[page]));
                break;

            case Drag.RedactingText or Drag.RedactingArea:
                RedactUp(completed);
                break;
        }

        _pendingLink = null;
        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture abandons the drag without committing it.
        _autoscroll.Stop();
        if (_drag is not null) { _drag = null; InvalidateVisual(); }
    }

    private void EndDrag()
    {
        _autoscroll?.Stop();
        _drag = null;
        ReleaseMouseCapture();
    }

    private void Autoscroll()
    {
        // Form drags and idle pointers never autoscroll.
        if (_drag is null or Drag.Form) return;
        // The overshoot past the viewport edge is negative at the left or top, positive at the
        // right or bottom, and 0 inside.
        var vertical = _lastMouse.Y < 0 ? _lastMouse.Y : _lastMouse.Y > _viewport.Height ? _lastMouse.Y - _viewport.Height : 0;
        var horizontal = _lastMouse.X < 0 ? _lastMouse.X : _lastMouse.X > _viewport.Width ? _lastMouse.X - _viewport.Width : 0;
        if (horizontal == 0 && vertical == 0) return;
        // Each call scrolls half the overshoot, capped at 40. For example, 30 past the bottom
        // scrolls 15, and 200 above the top scrolls -40. Replaying the move afterwards lets the
        // drag follow the scrolled content.
        ScrollTo(_offset.X + Math.Clamp(horizontal / 2, -40, 40), _offset.Y + Math.Clamp(vertical / 2, -40, 40));
        PointerMove(_lastMouse);
    }

    private void Select(int page, int from, int to)
    {
        // from and to are inclusive character indices in either order, and the range end is
        // exclusive. For example, from 10 to 7 gives the range 7 to 11.
        var range = CharRange.FromBounds(Math.Min(from, to), Math.Max(from, to) + 1);
        Editor.TextSelection = new TextSelection(page, range, Editor.Pdf.TextRects(page, range));
    }

    private void Follow(LinkTarget? link)
    {
        // A null link or any other target kind does nothing.
        switch (link)
        {
            case LinkTarget.ToPage(var page): ShowPage(page); break;
            case LinkTarget.ToUrl(var url): LinkOpener.Open(url); break;
        }
    }

    private static PdfPoint Constrained(PdfPoint current, PdfPoint start, Tool tool)
    {
        var dx = current.X - start.X;
        var dy = current.Y - start.Y;
        if (tool is Tool.Line or Tool.Arrow)
        {
            // Lines and arrows snap to the nearest 45° and keep their length. For example, dx 10
            // and dy 9 give an angle of about 0.93 eighth-turns, which rounds to 1. The end point
            // becomes about (9.51, 9.51) from the start.
            var angle = Math.Round(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            var distance = Math.Sqrt(dx * dx + dy * dy);
            return new PdfPoint(start.X + distance * Math.Cos(angle), start.Y + distance * Math.Sin(angle));
        }
        // Other shapes become squares whose side is the larger delta, keeping each delta's sign
        // and treating zero as positive. For example, dx -5 and dy 12 give an offset of (-12, 12).
        var side = Math.Max(Math.Abs(dx), Math.Abs(dy));
        return new PdfPoint(start.X + Math.Sign(dx == 0 ? 1 : dx) * side, start.Y + Math.Sign(dy == 0 ? 1 : dy) * side);
    }

    private static PdfRect HandleRect(Handle handle, PdfRect rect, double size)
    {
        var corner = Corner(handle, rect);
        // The handle square is centred on its corner.
        return new PdfRect(corner.X - size / 2, corner.Y - size / 2, size, size);
    }

    /// <summary>
    /// TopLeft and TopRight use MinY. Every handle other than the three named ones maps to the max
    /// corner.
    /// </summary>
    private static PdfPoint Corner(Handle handle, PdfRect rect) => handle switch
    {
        Handle.TopLeft => new PdfPoint(rect.MinX, rect.MinY),
        Handle.TopRight => new PdfPoint(rect.MaxX, rect.MinY),
        Handle.BottomLeft => new PdfPoint(rect.MinX, rect.MaxY),
        _ => new PdfPoint(rect.MaxX, rect.MaxY),
    };
}
