/*
 * Carries out page-level commands: rotating, deleting, moving, inserting blank pages or other
 * files' pages, duplicating, extracting and flattening. Each change goes through Perform, so it
 * becomes one undo step, and passes a Change kind that decides what gets refreshed: Structure for
 * rotation and flattening, Order whenever page count or order shifts. Most commands then select
 * the affected pages so the side bar shows them. PageStamp reads the per-page counters that
 * Applied bumps for page-only changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObreVia.Create;
using ObreVia.Engine;

using ObreVia.Resources;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    /// <summary>How often a page has been changed on its own, for telling stale drawings apart.</summary>
    public int PageStamp(int page) => _pageStamps.TryGetValue(page, out var stamp) ? stamp : 0;

    /// <summary>The selected pages in order, or the current page when none are selected.</summary>
    public int[] TargetPages
    {
        get
        {
            // Selected indices past the end are dropped, since a selection can outlive pages that
            // have gone.
            var pages = SelectedPages.Where(page => page < PageCount).Order().ToArray();
            if (pages.Length > 0) return pages;
            return PageCount > 0 ? new[] { CurrentPage } : Array.Empty<int>();
        }
    }

    // ------------------------------------------------------- Changes to the pages

    public void Rotate(int[] pages, int quarterTurns)
    {
        if (pages.Length == 0) return;
        Perform(quarterTurns > 0 ? Strings.Action_RotateRight
                                 : Strings.Action_RotateLeft,
            new Change.Structure(),
            () => Pdf.Rotate(pages, quarterTurns));
    }

    public void Delete(int[] pages)
    {
        if (pages.Length == 0) return;
        // A document must keep at least one page, so deleting them all is refused before anything
        // changes.
        if (pages.Length >= PageCount)
        {
            ErrorRaised?.Invoke(Strings.Error_NeedsOnePage, null);
            return;
        }
        // Remaining pages shift down after a delete, so the old selection is cleared.
        if (Perform(pages.Length == 1 ? Strings.Action_DeletePage : Strings.Action_DeletePages,
                new Change.Order(), () => Pdf.Delete(pages)))
            SelectedPages = new HashSet<int>();
    }

    public void Move(int[] pages, int destination)
    {
        var sorted = pages.Distinct().Order().ToArray();
        if (sorted.Length == 0) return;

        // Where the first page lands once the moved ones are taken out; an unbroken run
        // landing where it already is records nothing.
        var target = destination - sorted.Count(page => page < destination);
        // Example: pages [2,3] dropped at 5 leaves 5 minus 2 pages below it, so target 3 and the
        // move goes ahead. Dropped at 2, target 2 equals the first page and the run 2..3 is
        // unbroken, so nothing is recorded.
        if (target == sorted[0] && sorted[^1] - sorted[0] + 1 == sorted.Length) return;

        if (Perform(
                Strings.Action_MovePages, new Change.Order(), () => Pdf.Move(sorted, target)))
            SelectedPages = new HashSet<int>(Enumerable.Range(target, sorted.Length));
    }

    public void InsertBlankPage(int index)
    {
        // The new page takes the size of the page before it; index 0 clamps to page 0, and a
        // document with no sizes uses the standard paper size.
        var size = PageSizes.Length == 0 ? PaperSize.Standard : PageSizes[Math.Clamp(index - 1, 0, PageCount - 1)];
        if (!Perform(
                Strings.Action_InsertBlankPage, new Change.Order(), () => Pdf.InsertBlankPage(index, size)))
            return;
        SelectedPages = new HashSet<int> { index };
        Canvas?.EditorShow(index);
    }

    /// <summary>Adds the pages of the given files at <paramref name="index"/>.</summary>
    public void InsertFiles(IReadOnlyList<string> paths, int index, Func<string, bool, string?> askPassword)
    {
        // The files are read, and any passwords asked for, before the change starts.
        var sources = new List<ImportSource>();
        try
        {
            foreach (var path in paths)
            {
                // A null source is skipped without any error.
                try { if (ImportSource.Load(path, askPassword) is { } source) sources.Add(source); }
                catch (Exception error)
                {
                    ErrorRaised?.Invoke(
                        string.Format(Strings.Error_FileNotAdded,
                            System.IO.Path.GetFileName(path), ErrorText.Describe(error)), null);
                    // One unreadable file stops the whole insert before any change; the finally
                    // block still disposes the files already loaded.
                    return;
                }
            }
            if (sources.Count == 0) return;
            var inserted = 0;
            // A failed change or one that added no pages leaves the selection and view alone.
            if (!Perform(Strings.Action_InsertPages, new Change.Order(), () =>
                {
                    // Each file's pages follow the previous file's. Example: index 4 with files of
                    // 2 and 3 pages inserts at 4 and then at 6, selecting pages 4 to 8.
                    var at = index;
                    foreach (var source in sources)
                    {
                        var added = source.Insert(Pdf, at);
                        at += added;
                        inserted += added;
                    }
                }) || inserted == 0) return;
            SelectedPages = new HashSet<int>(Enumerable.Range(index, inserted));
            Canvas?.EditorShow(index);
        }
        finally { foreach (var source in sources) source.Dispose(); }
    }

    public void Duplicate(int[] pages)
    {
        if (pages.Length == 0) return;
        PdfDocument copy;
        // Copying happens before Perform, so a failure here is reported and leaves the document
        // untouched.
        try { copy = Pdf.Extract(pages); }
        catch (Exception error) { RaiseError(error); return; }
        using var _ = copy;
        // Copies go after the highest given page. Example: pages [1,4] land at 5, and pages 5 and
        // 6 are selected.
        var at = pages.Max() + 1;
        if (Perform(
                Strings.Action_DuplicatePages, new Change.Order(), () => Pdf.ImportPages(copy, null, at)))
            SelectedPages = new HashSet<int>(Enumerable.Range(at, pages.Length));
    }

    /// <summary>A copy of the given pages as a document of their own, or null if that failed.</summary>
    public PdfDocument Extract(int[] pages)
    {
        if (pages.Length == 0 || !LicenseGate.AllowsChanges()) return null;
        // A field still being typed into is committed first, so the copy holds its text; this
        // records no undo step.
        try { CommitFormInput(); return Pdf.Extract(pages); }
        catch (Exception error) { RaiseError(error); return null; }
    }

    public void Flatten() => Perform(Strings.Action_Flatten, new Change.Structure(), Pdf.Flatten);
}
