using System;
using System.Collections.Generic;
using System.Linq;
using ObreVia.Engine;
using ObreVia.Engine.Fonts;
using ObreVia.Engine.Signing;
using ObreVia.MarkupTools;

using ObreVia.Resources;
using ObreVia.Sign;

namespace ObreVia.Document;

public sealed partial class DocumentEditor
{
    // ------------------------------------------------------------------- Password

    /// <summary>Open the document with a password.</summary>
    public bool Unlock(string password)
    {
        if (_lockedData == null) return false;
        try
        {
            // Opened into a separate object first, so a wrong password leaves the empty document
            // in place.
            var opened = new PdfDocument(_lockedData, password);
            Pdf.Dispose();
            Pdf = opened;
            DocumentPassword = password;
            // Once unlocked the same bytes count as the pristine file for saving and snapshots.
            _pristine = _lockedData;
            _lockedData = null;
            State = EditorState.Ready;
            WrongPassword = false;
            Loaded();
            Canvas?.EditorReloaded();
            OnPropertyChanged(nameof(State));
            return true;
        }
        catch (PdfException)
        {
            WrongPassword = true;
            OnPropertyChanged(nameof(WrongPassword));
            return false;
        }
    }

    // ------------------------------------------------------- After opening the file

    /// <summary>Resets everything read from the document after it has been opened or replaced.</summary>
    private void Loaded()
    {
        _annotationCache.Clear();
        ForgetTextBlocks();
        _selectedAnnotation = null;
        PageSizes = Pdf.DisplaySizes;
        // Every reload counts as a new generation and a new page order, and invalidates work in
        // progress.
        Generation++;
        PageOrderStamp++;
        _changeStamp++;
        if (State == EditorState.Ready)
        {
            Outline = Pdf.Outline();
            // Forms are started only for an opened document, with this editor receiving their
            // callbacks.
            Pdf.StartForms(this);
        }
        // A layout change can leave the current page past the new count
        if (_currentPage >= PageCount) _currentPage = Math.Max(PageCount - 1, 0);
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(Outline));
        OnPropertyChanged(nameof(Generation));
        UpdateIsScan();
        // Run last, after Pdf and State are final, since it captures both.
        CheckSignatures();
    }

    // ----------------------------------------------------------------- Saving

    /// <summary>
    /// The file to write out. While the document is still exactly the file it was read
    /// from, that file is handed back unchanged; once something has been changed, the
    /// document is written out afresh.
    /// </summary>
    public byte[] FileData(bool commitFields = true)
    {
        // A locked file can only be saved back as the bytes read in.
        if (State == EditorState.Locked && _lockedData != null) return _lockedData;
        if (commitFields) CommitFormInput();
        // Form input may have set _pristine to null above, so it is read after the commit.
        return _pristine ?? Pdf.Data(commitFormFields: commitFields);
    }

    /// <summary>True while the document is still exactly the file it was read from.</summary>
    public bool IsPristine => _pristine != null;

    // ---------------- Filling in a form

    /// <summary>Commits any field still being edited.</summary>
    public void CommitFormInput()
    {
        var form = Pdf.Form;
        if (form is { FocusedPage: not null }) form.EndEditing();
    }

    // ---------------- Edited or not
    /// <summary>True while there's something changed but not yet saved.</summary>
    public bool IsEdited => _changeCount != 0;

    /// <summary>Called after saving; the document counts as unedited again.</summary>
    public void MarkSaved()
    {
        _changeCount = 0;
        EditedChanged?.Invoke();
    }

    // ----------------------------------------------------------------- Undo

    /// <summary>Marks the document as edited without adding an undo step.</summary>
    public void MarkEdited()
    {
        // Never lowers a count already above 1; it only makes sure the document shows as edited.
        _changeCount = Math.Max(_changeCount, 1);
        EditedChanged?.Invoke();
    }

    // Names of the changes Undo and Redo would take back or put back.
    public string UndoName => _undo.Count > 0 ? _undo[^1].name : null;
    public string RedoName => _redo.Count > 0 ? _redo[^1].name : null;

    /// <summary>The file as it stands now, with any field being edited committed first.</summary>
    private Snapshot TakeSnapshot()
    {
        CommitFormInput();
        // Shares the original bytes rather than writing the document out, and restoring it makes
        // it pristine again.
        if (_pristine != null) return new Snapshot(_pristine, true);
        return new Snapshot(Pdf.Data(commitFormFields: true), false);
    }

    /// <summary><see cref="TakeSnapshot"/>, but reporting a failure and returning null
    /// instead of throwing.</summary>
    private Snapshot SnapshotBeforeChange()
    {
        try { return TakeSnapshot(); }
        catch (Exception error) { RaiseError(error); return null; }
    }

    /// <summary>
    /// Brackets a change to the document. The file as it stood is set aside first; the change
    /// is then written into the document itself, and the copy taken becomes the step back.
    /// If the change throws the document is put back the same way.
    /// </summary>
    public bool Perform(string name, Change change, Action body)
    {
        // Refused while locked or when changes aren't allowed, with nothing recorded.
        if (State != EditorState.Ready || !LicenseGate.AllowsChanges()) return false;
        Canvas?.EditorWillChange();
        var before = SnapshotBeforeChange();
        // Without a copy there'd be nothing to undo or roll back to, so the change doesn't run.
        if (before == null) return false;
        // Bumped before the body, so background work that began earlier is out of date even if the
        // change fails.
        _changeStamp++;      // An edit is only for the document as it was

        try { body(); }
        catch (Exception error)
        {
            RaiseError(error);
            TakeBack(name, change, before);
            return false;
        }

        // Cleared only after success; a rolled-back change reopens the snapshot, which sets it
        // again.
        _pristine = null;
        RegisterChange(name, before);
        Applied(change);
        return true;
    }

    /// <summary>
    /// Puts the document back as it was before a change that threw. If even that fails, the
    /// change stays and is recorded as one.
    /// </summary>
    private void TakeBack(string name, Change change, Snapshot before)
    {
        try { Reopen(before); }
        catch
        {
            // The half-made change is then kept and recorded, so undo can still reach the file
            // from before.
            _pristine = null;
            RegisterChange(name, before);
            Applied(change);
            return;
        }
        Canvas?.EditorReloaded();
        Search.DocumentChanged();
    }

    /// <summary>Brings what was read from the document up to date after a change.</summary>
    private void Applied(Change change)
    {
        if (change is Change.OfPages(var pages))
        {
            foreach (var page in pages)
            {
                // Bumping the stamp lets drawings of these pages made before the change be told
                // apart.
                _pageStamps[page] = PageStamp(page) + 1;
                _annotationCache.Remove(page);
            }
            ForgetTextBlocks(pages);
            Canvas?.EditorNeedsDisplay(pages);
            OnPropertyChanged(nameof(PageStamp));
        }
        else
        {
            _annotationCache.Clear();
            ForgetTextBlocks();
            _selectedAnnotation = null;
            PageSizes = Pdf.DisplaySizes;
            Generation++;
            // Rotation and flattening keep the order, so recognition under way isn't thrown out by
            // them.
            if (change is Change.Order) PageOrderStamp++;
            SelectedPages = new HashSet<int>(SelectedPages.Where(page => page < PageCount));
            // Example: 8 pages with page 7 current, 3 deleted, moves current to 4.
            _currentPage = Math.Min(_currentPage, Math.Max(PageCount - 1, 0));
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(Generation));
            Canvas?.EditorReloaded();
            Search.DocumentChanged();
        }
        _textSelection = null;
        OnPropertyChanged(nameof(TextSelection));
    }

    /// <summary>
    /// Records a change and the file it was made from, so it can be taken back. Only as many
    /// steps as <see cref="UndoSteps"/> allows are kept.
    /// </summary>
    private void RegisterChange(string name, Snapshot before)
    {
        _undo.Add((name, before));
        _redo.Clear();
        // How many steps to keep is judged by the size of this latest one.
        TrimUndo(before.Data.Length);
        _changeCount++;
        EditedChanged?.Invoke();
        OnPropertyChanged(nameof(UndoName));
        OnPropertyChanged(nameof(RedoName));
    }

    /// <summary>
    /// How many undo steps of about this size to keep: an eighth of the memory available,
    /// divided by the step's size — at least two either way, capped at a thousand.
    /// </summary>
    public static int UndoSteps(long bytes) =>
        (int)Math.Clamp(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 8 / Math.Max(bytes, 1), 2, 1000);

    private void TrimUndo(long bytes)
    {
        // Oldest steps go first from both lists.
        var steps = UndoSteps(bytes);
        while (_undo.Count > steps) _undo.RemoveAt(0);
        while (_redo.Count > steps) _redo.RemoveAt(0);
    }

    /// <summary>True when <see cref="Undo"/> will do something.</summary>
    public bool CanUndo => State == EditorState.Ready && _undo.Count > 0;

    /// <summary>True when <see cref="Redo"/> will do something.</summary>
    public bool CanRedo => State == EditorState.Ready && _redo.Count > 0;

    /// <summary>Takes back the most recent change to the document.</summary>
    public void Undo() => Step(_undo, _redo, -1);

    /// <summary>Puts back the change that was last taken back, if there's one to redo.</summary>
    public void Redo() => Step(_redo, _undo, +1);

    private void Step(List<(string name, Snapshot snapshot)> from,
                      List<(string name, Snapshot snapshot)> to, int change)
    {
        // Nothing is reopened while locked or when the list is empty.
        if (State != EditorState.Ready || from.Count == 0) return;
        Canvas?.EditorWillChange();
        // Read but not removed until the reopen works, so a failure leaves both lists as they
        // were.
        var (name, snapshot) = from[^1];
        try
        {
            // The document as it is now becomes the step in the other direction.
            _restoring = true;
            var current = TakeSnapshot();
            Reopen(snapshot);
            from.RemoveAt(from.Count - 1);
            to.Add((name, current));
        }
        catch (Exception error) { RaiseError(error); return; }
        finally { _restoring = false; }
        // Undo counts down and redo back up, so undoing back to the save point makes IsEdited
        // false.
        _changeCount += change;
        EditedChanged?.Invoke();
        OnPropertyChanged(nameof(UndoName));
        OnPropertyChanged(nameof(RedoName));
        Canvas?.EditorReloaded();
        Search.DocumentChanged();
    }

    /// <summary>Opens a snapshot's file in place of the current document.</summary>
    private void Reopen(Snapshot snapshot)
    {
        // The current password is used, so every snapshot must still open with it.
        var opened = new PdfDocument(snapshot.Data, DocumentPassword);
        var replaced = Pdf;
        Pdf = opened;
        // Disposed only after Pdf points at the new document.
        replaced.Dispose();
        _pristine = snapshot.IsPristine ? snapshot.Data : null;
        _textSelection = null;
        Loaded();
        OnPropertyChanged(nameof(TextSelection));
    }

    /// <summary>Replaces the document with new file contents as one undoable change.</summary>
    public void ReplaceDocument(byte[] data, string actionName)
    {
        // Taken before opening, so a file that won't open throws before anything is swapped or
        // recorded.
        var before = TakeSnapshot();
        var opened = new PdfDocument(data, DocumentPassword);
        var replaced = Pdf;
        Pdf = opened;
        replaced.Dispose();
        // The new bytes count as pristine, so saving hands them back as they are, such as a signed
        // file.
        _pristine = data;
        _textSelection = null;
        Loaded();
        // Recorded after Loaded, which bumps the stamps and cancels work begun on the old
        // document.
        RegisterChange(actionName, before);
        Canvas?.EditorReloaded();
        Search.DocumentChanged();
    }
}
