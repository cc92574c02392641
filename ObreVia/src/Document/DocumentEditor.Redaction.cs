using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObreVia.Engine;
using ObreVia.Engine.Redaction;

using ObreVia.Resources;

namespace ObreVia.Document;

/// <summary>
/// The redaction part of the editor: marks placed on the pages as annotations, the search for
/// text to mark, and the redacted copy made from the marks. The open document itself is never
/// redacted; the copy is a new file.
/// </summary>
public sealed partial class DocumentEditor
{
    /// <summary>Whether any page carries a redaction mark — what Apply and Remove all marks need.</summary>
    public bool HasRedactionMarks => State == EditorState.Ready && Pdf.HasRedactionMarks;

    /// <summary>The redaction marks on a page, in page order, so the last one is on top.</summary>
    public IEnumerable<PageAnnotation> RedactionMarksOn(int page) =>
        Annotations(page).Where(annotation => annotation.IsRedactionMark);

    /// <summary>Marks every area for redaction, one mark each, as one undoable change.</summary>
    public void MarkForRedaction(IEnumerable<RedactionArea> areas)
    {
        var marks = areas.Where(area => area.Page >= 0 && area.Page < PageCount && !area.Rect.IsEmpty).ToList();
        if (marks.Count == 0) return;
        Perform(Strings.Redact_MarkSelection, new Change.OfPages([.. marks.Select(area => area.Page).Distinct()]),
            () =>
            {
                foreach (var area in marks)
                {
                    var markup = new Markup(Markup.Kind.Redact, RedactionMarks.OutlineColor) { Rects = [area.Rect] };
                    // A false result is turned into a throw so Perform puts the document back and
                    // no half-marked step is recorded.
                    if (!Pdf.AddRedactionMark(markup, area.Page, ""))
                        throw new PdfException(PdfError.OperationFailed, Strings.Error_AnnotationNotAdded);
                }
            });
    }

    /// <summary>Marks the selected text for redaction, a mark for each of its lines.</summary>
    public void MarkSelectionForRedaction()
    {
        if (TextSelection is not { Rects.Count: > 0 } selection) return;
        MarkForRedaction(selection.Rects.Select(rect => new RedactionArea(selection.Page, rect)));
        // Cleared even if marking failed, as for the other marks made from a selection.
        TextSelection = null;
    }

    /// <summary>Takes every redaction mark off the document, as one undoable change; nothing is redacted.</summary>
    public void RemoveAllRedactionMarks()
    {
        if (State != EditorState.Ready) return;
        // The pages that carry marks, found once: none means there is nothing to remove.
        var pages = Enumerable.Range(0, PageCount).Where(page => RedactionMarksOn(page).Any()).ToList();
        if (pages.Count == 0) return;
        Perform(Strings.Redact_RemoveAllMarks, new Change.OfPages(pages), () => Pdf.RemoveRedactionMarks());
        // A mark picked for the context menu is gone with the rest.
        if (SelectedAnnotation is { Annotation.IsRedactionMark: true }) SelectedAnnotation = null;
    }

    /// <summary>
    /// Every match of the query on every page, in page order, found off the UI thread. The
    /// document is the one open when asked; cancelling ends the search between pages.
    /// </summary>
    public Task<List<RedactionMatch>> FindForRedaction(RedactionQuery query, CancellationToken cancel)
    {
        if (State != EditorState.Ready || query.IsEmpty) return Task.FromResult(new List<RedactionMatch>());
        var document = Pdf;
        var count = PageCount;
        return Task.Run(() =>
        {
            var matches = new List<RedactionMatch>();
            for (var page = 0; page < count; page++)
            {
                cancel.ThrowIfCancellationRequested();
                matches.AddRange(RedactionSearch.Find(document, page, query));
            }
            return matches;
        }, cancel);
    }

    /// <summary>
    /// A copy of the file as it stands with everything under the marks removed, and hidden
    /// information too if asked, worked out off the UI thread. Throws
    /// <see cref="RedactionException"/> when the copy cannot be shown to be clean.
    /// </summary>
    public Task<RedactionResult> RedactedCopy(bool removeHidden, CancellationToken cancel)
    {
        // Read here, on the UI thread, with a field still being typed in committed first.
        var data = FileData();
        var password = DocumentPassword;
        var options = new RedactionOptions { RemoveHiddenInformation = removeHidden };
        return Task.Run(() => Redactor.ApplyMarks(data, password, options, cancel), cancel);
    }
}
