using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Signing;
using ObreVia.MarkupTools;

using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    // ------------------------------------------------------------ The active tool

    /// <summary>The tool a drag in the canvas acts as — the one on the toolbar.</summary>
    public Tool Tool
    {
        get => _tool;
        set
        {
            // A markup tool falls back to Select when locked or when changes aren't allowed.
            if (value != Tool.Select && (State != EditorState.Ready || !LicenseGate.AllowsChanges())) value = Tool.Select;
            if (_tool == value) return;
            _tool = value;

            // Choosing a markup tool means dragging on the page from now, which would
            // make a text selection meaningless.
            if (value != Tool.Select) _textSelection = null;
            Canvas?.EditorOverlayChanged();
            OnPropertyChanged(nameof(Tool));
            OnPropertyChanged(nameof(TextSelection));
        }
    }
    private Tool _tool = Tool.Select;

    /// <summary>The annotation picked in select mode, or null — what Delete acts on.</summary>
    public AnnotationSelection SelectedAnnotation
    {
        get => _selectedAnnotation;
        set
        {
            _selectedAnnotation = value;
            Canvas?.EditorOverlayChanged();
            OnPropertyChanged(nameof(SelectedAnnotation));
        }
    }
    private AnnotationSelection _selectedAnnotation;

    /// <summary>
    /// A signature waiting for a drag to say where on the page it goes, or null with
    /// nothing waiting.
    /// </summary>
    public Signature Placement
    {
        get => _placement;
        set
        {
            if (value != null && (State != EditorState.Ready || !LicenseGate.AllowsChanges()))
                value = null;
            _placement = value;
            if (value != null)
            {
                // The field is set directly so the CertificatePlacement setter doesn't clear this
                // one in turn.
                _certificatePlacement = null;   // One at a time
                Tool = Tool.Select;
                OnPropertyChanged(nameof(CertificatePlacement));
            }
            Canvas?.EditorOverlayChanged();
            OnPropertyChanged(nameof(Placement));
        }
    }
    private Signature _placement;

    /// <summary>
    /// Puts a signature on the page as a stamp in the dragged rectangle — its drawing
    /// if it has one, its picture otherwise.
    /// </summary>
    public void PlaceSignature(Signature signature, int page, PdfRect displayRect)
    {
        if (Pdf.Geometry(page) is not { } geometry) return;
        var markup = new Markup(Markup.Kind.Signature, signature.Color)
        {
            Rects = [geometry.ToPage(displayRect)],
        };
        // Drawn art is fitted to the dragged rectangle; a picture keeps the rectangle in display
        // space.
        var content = signature.Art != null
            ? new StampContent { Art = signature.Art.Fitted(displayRect) }
            : new StampContent { Image = signature.Pixels, ImageRect = displayRect };
        // Cleared before Add, so the placement is used once even if adding fails.
        _placement = null;
        Add(markup, page, content, select: true);
        OnPropertyChanged(nameof(Placement));
    }

    // ------------------------------------------------- Existing comments and markup

    private readonly Dictionary<int, List<PageAnnotation>> _annotationCache = new();

    public IReadOnlyList<PageAnnotation> Annotations(int page)
    {
        if (_annotationCache.TryGetValue(page, out var cached)) return cached;
        // Cached per page until a change to that page or the whole document clears it.
        var fresh = State == EditorState.Ready ? Pdf.Annotations(page) : new List<PageAnnotation>();
        _annotationCache[page] = fresh;
        return fresh;
    }

    /// <summary>The finished annotation a point on a page lies on, if any — the topmost one.</summary>
    public PageAnnotation Annotation(int page, PdfPoint point) =>
        Annotations(page).Reverse().FirstOrDefault(annotation => annotation.Rect.Inset(-3, -3).Contains(point));

    /// <summary>Adds an annotation of a tool's shape, selecting the result if asked to.</summary>
    public void Add(Markup markup, int page, StampContent content = null, bool select = false)
    {
        var added = false;
        Perform(MarkupTools.Tools.ActionName(markup.Type), new Change.OfPages([page]),
            () =>
            {
                added = Pdf.Add(markup, page, content);
                // A false result is turned into a throw so Perform reopens the snapshot and no
                // empty step is recorded.
                if (!added)
                    throw new PdfException(PdfError.OperationFailed, Strings.Error_AnnotationNotAdded);
            });
        if (!added || !select) return;
        // The one just added is taken to be the last on the page.
        var newest = Annotations(page).LastOrDefault();
        if (newest != null) SelectedAnnotation = new AnnotationSelection(page, newest);
    }

    /// <summary>Deletes the selected annotation; a locked one can't be removed from here.</summary>
    public void RemoveSelectedAnnotation()
    {
        // A locked annotation is left alone and stays selected.
        if (SelectedAnnotation is not { } selection || selection.Annotation.IsLocked) return;
        Perform(Strings.Action_DeleteAnnotation, new Change.OfPages([selection.Page]),
            () => Pdf.RemoveAnnotation(selection.Page, selection.Annotation.Index));
        SelectedAnnotation = null;
    }

    /// <summary>Moves the selected comment or mark to where it has been dragged.</summary>
    public void MoveSelectedAnnotation(PdfRect rect)
    {
        if (SelectedAnnotation is not { } selection) return;
        Perform(Strings.Action_MoveAnnotation, new Change.OfPages([selection.Page]),
            () => Pdf.MoveAnnotation(selection.Page, selection.Annotation.Index, rect));
        // Looked up again by index, since the change emptied the page's cache and the old object
        // is stale.
        var moved = Annotations(selection.Page).FirstOrDefault(a => a.Index == selection.Annotation.Index);
        if (moved != null) SelectedAnnotation = new AnnotationSelection(selection.Page, moved);
    }

    /// <summary>Changes the selected mark's color in place, or replaces an ink drawing or a text box with one in the new color.</summary>
    public void RecolorSelectedAnnotation(Rgba color)
    {
        if (SelectedAnnotation is not { } selection) return;
        var annotation = selection.Annotation;
        if (annotation.IsInk && annotation.Markup is { } ink)
        {
            // Ink is taken out and drawn again in the new color.
            Perform(Strings.Action_ChangeColor, new Change.OfPages([selection.Page]),
                () =>
                {
                    // Remove then add within one Perform, so undo brings back the original drawing
                    // in one step.
                    Pdf.RemoveAnnotation(selection.Page, annotation.Index);
                    Pdf.Add(ink with { Color = color }, selection.Page);
                });
            // The redrawn ink is added at the end of the page's list, so its index changes.
            var added = Annotations(selection.Page).LastOrDefault();
            if (added != null) SelectedAnnotation = new AnnotationSelection(selection.Page, added);
        }
        else if (annotation.Markup is { Type: Markup.Kind.Text } text && Pdf.Geometry(selection.Page) is { } geometry)
        {
            // A text box is a stamp of drawn lines, which keep their colour: it is stamped again.
            Perform(Strings.Action_ChangeColor, new Change.OfPages([selection.Page]),
                () =>
                {
                    Pdf.RemoveAnnotation(selection.Page, annotation.Index);
                    if (!Pdf.Add(text with { Color = color }, selection.Page, TextStamp.Content(text.Text, TextStamp.Lines(text, geometry))))
                        throw new PdfException(PdfError.OperationFailed, Strings.Error_ColorNotChanged);
                });
            var added = Annotations(selection.Page).LastOrDefault();
            if (added != null) SelectedAnnotation = new AnnotationSelection(selection.Page, added);
        }
        else
        {
            Perform(Strings.Action_ChangeColor, new Change.OfPages([selection.Page]),
                () =>
                {
                    if (!Pdf.RecolorAnnotation(selection.Page, annotation.Index, color))
                        throw new PdfException(PdfError.OperationFailed, Strings.Error_ColorNotChanged);
                });
            var updated = Annotations(selection.Page).FirstOrDefault(a => a.Index == annotation.Index);
            if (updated != null) SelectedAnnotation = new AnnotationSelection(selection.Page, updated);
        }
    }

    /// <summary>True when a finished annotation's color can be changed outright.</summary>
    public static bool CanRecolor(PageAnnotation annotation)
    {
        if (annotation.IsLocked) return false;
        // Subtypes whose color can be set in place, plus shapes this app drew itself, known by
        // their markup kind.
        return annotation.Subtype is AnnotSubtype.Square or AnnotSubtype.Circle
                                  or AnnotSubtype.Highlight or AnnotSubtype.Underline
                                  or AnnotSubtype.Squiggly or AnnotSubtype.StrikeOut
               || annotation.Markup?.Type is Markup.Kind.Ink or Markup.Kind.Line or Markup.Kind.Arrow
                                          or Markup.Kind.Oval or Markup.Kind.Text;
    }

    public void ReplaceAnnotation(PageAnnotation old, int page, Markup markup, StampContent content)
    {
        // A null markup means delete only, and the step is named that way.
        var name = markup == null ? Strings.Action_DeleteAnnotation : MarkupTools.Tools.ActionName(markup.Type);
        Perform(name, new Change.OfPages([page]),
            () =>
            {
                Pdf.RemoveAnnotation(page, old.Index);
                if (markup != null) Pdf.Add(markup, page, content);
            });
        SelectedAnnotation = null;
    }

    /// <summary>
    /// Keeps what a note says: a new note on the page at the rectangle, or the existing one
    /// replaced in its place. No text adds nothing and erases an existing note; the same text
    /// leaves the page as it was.
    /// </summary>
    public void SaveNote(int page, PdfRect rect, PageAnnotation existing, string text)
    {
        text = text.Trim();
        if (existing == null)
        {
            if (text.Length > 0)
                Add(new Markup(Markup.Kind.Note, ToolStyles.Style(Tool.Note).Color) { Rects = [rect], Text = text }, page);
            return;
        }
        if (text == (existing.Contents ?? "").Trim()) return;
        var note = text.Length == 0 ? null : new Markup(Markup.Kind.Note, existing.Markup?.Color ?? ToolStyles.Style(Tool.Note).Color)
        {
            Rects = [existing.Rect],
            Text = text,
        };
        ReplaceAnnotation(existing, page, note, null);
    }

    /// <summary>Underline, Strikethrough or Highlight the selected text, in the color of the tool's own style.</summary>
    public void MarkSelectedText(Markup.Kind kind)
    {
        if (TextSelection is not { Rects.Count: > 0 } selection) return;
        var tool = MarkupTools.Tools.ForMarkup(kind);
        var markup = new Markup(kind, ToolStyles.Style(tool).Color) { Rects = [.. selection.Rects] };
        Add(markup, selection.Page);
        // Cleared even if adding failed, since the marked text is gone after the change.
        TextSelection = null;
    }

    /// <summary>Short text for a row of the comments list, since a comment may have none of its own.</summary>
    public static string Title(PageAnnotation annotation)
    {
        if (annotation.Markup is { } markup) return MarkupTools.Tools.ActionName(markup.Type);
        return annotation.Subtype switch
        {
            AnnotSubtype.Text => Strings.Tool_Note,
            AnnotSubtype.FreeText => Strings.Annotation_TextBox,
            AnnotSubtype.Highlight => Strings.Tool_Highlight,
            AnnotSubtype.Underline => Strings.Tool_Underline,
            AnnotSubtype.StrikeOut => Strings.Tool_Strikeout,
            AnnotSubtype.Stamp => Strings.Annotation_Stamp,
            AnnotSubtype.Ink => Strings.Annotation_Drawing,
            AnnotSubtype.Square => Strings.Tool_Rectangle,
            AnnotSubtype.Circle => Strings.Tool_Oval,
            _ => Strings.Annotation_Other,
        };
    }
}
