using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.MarkupTools;
using ObreVia.Resources;
using ObreVia.Viewer;

namespace ObreVia.Document;

/// <summary>
/// Holds one open document for the viewer — its pages, its current page, its selection
/// and its undo history — and changes it in step with what the user asks for.
///
/// <para>Before any change the file (or what it contains now, for a form being filled) is
/// set aside with TakeSnapshot. The change is then written into the document and the copy
/// becomes the step to undo to; a change that throws is put back from it.</para>
/// </summary>
public sealed partial class DocumentEditor : INotifyPropertyChanged, IFormFillDelegate, IDisposable
{
    /// <summary>Whether the document still has to be unlocked before anything can show.</summary>
    public enum EditorState { Locked, Ready }

    /// <summary>Raised when the state, the page count or the selection changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised with a message and an optional detail when something went wrong.</summary>
    public event Action<string, string> ErrorRaised;

    /// <summary>Raised when the document's edited state may have changed.</summary>
    public event Action EditedChanged;

    /// <summary>
    /// Locked until Unlock opens the file with the right password; every editing entry point checks
    /// for Ready first.
    /// </summary>
    public EditorState State { get; private set; }

    /// <summary>True once a password the user tried didn't open the document.</summary>
    public bool WrongPassword { get; private set; }

    /// <summary>
    /// The document being shown, or — while <see cref="State"/> is Locked — an empty one
    /// kept just so the properties below have something to answer with. Don't keep it
    /// past a change: an undo or redo replaces it.
    /// </summary>
    public PdfDocument Pdf { get; private set; }
    /// <summary>
    /// Counted from the sizes read at load and after a layout change, so it stays valid while the
    /// document is replaced.
    /// </summary>
    public int PageCount => PageSizes.Length;
    /// <summary>Bumped each time the file's pages are replaced (as opposed to one page changing).</summary>
    public int Generation { get; private set; }
    /// <summary>Bumped each time the order or number of pages changes.</summary>
    public int PageOrderStamp { get; private set; }
    public PdfSize[] PageSizes { get; private set; } = Array.Empty<PdfSize>();
    /// <summary>
    /// Page index to how many times that page alone has changed; a page never changed reads as 0.
    /// </summary>
    private readonly Dictionary<int, int> _pageStamps = new();

    /// <summary>The password the document was opened with, or null.</summary>
    public string DocumentPassword { get; private set; }

    /// <summary>
    /// Changes that still can be taken back, the most recent last, each with the file as
    /// it stood before it.
    /// </summary>
    private readonly List<(string name, Snapshot snapshot)> _undo = new();
    /// <summary>
    /// Cleared by every new change, so a redo is only offered straight after an undo.
    /// </summary>
    private readonly List<(string name, Snapshot snapshot)> _redo = new();

    /// <summary>The file of a locked document, until it has been unlocked.</summary>
    private byte[] _lockedData;

    /// <summary>
    /// The file's bytes while the document is exactly what they hold — saving then hands
    /// back these — and null once a change has been written into the document.
    /// </summary>
    private byte[] _pristine;

    /// <summary>Bumped by every change, so work begun before one can tell it is out of date.</summary>
    private int _changeStamp;
    /// <summary>True while an undo or redo reopens the document.</summary>
    private bool _restoring;
    /// <summary>Changes since the document was opened or last saved; undo counts down.</summary>
    private int _changeCount;
    /// <summary>
    /// Numbers each signature check; a result whose number is no longer the latest is dropped.
    /// </summary>
    private int _signatureCheck;

    /// <summary>
    /// A locked file keeps its bytes both to try passwords on and to save back unchanged.
    /// </summary>
    public DocumentEditor(byte[] lockedData)
    {
        Pdf = new PdfDocument();
        State = EditorState.Locked;
        _lockedData = lockedData;
        // Saving a locked document hands back these same bytes.
        _pristine = lockedData;
        Search = new SearchState(this);
        // Loaded runs even while locked, so the page count, outline and signatures start out empty
        // rather than unset.
        Loaded();
    }

    /// <summary>
    /// Without fileData the document isn't pristine, so saving writes it out afresh.
    /// </summary>
    public DocumentEditor(PdfDocument document, byte[] fileData = null)
    {
        Pdf = document;
        State = EditorState.Ready;
        _pristine = fileData;
        Search = new SearchState(this);
        Loaded();
    }

    public void Dispose()
    {
        // The search and canvas are let go before the document they point into is disposed.
        Search.Clear();
        Canvas = null;
        Pdf.Dispose();
    }

    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            if (_currentPage == value) return;
            _currentPage = value;
            // Keep the form engine's page, or its focus jumps when Tab reaches a
            // field on another page.
            Pdf.Form?.CurrentPage = value;
            OnPropertyChanged(nameof(CurrentPage));
        }
    }
    private int _currentPage;

    /// <summary>Pages picked in the side bar, for moving, rotating or deleting.</summary>
    public HashSet<int> SelectedPages
    {
        get => _selectedPages;
        set
        {
            _selectedPages = value;
            // The side bar shows the pages a command picked, such as those just inserted.
            OnPropertyChanged(nameof(SelectedPages));
        }
    }
    private HashSet<int> _selectedPages = new();

    public IReadOnlyList<OutlineItem> Outline { get; private set; } = Array.Empty<OutlineItem>();

    public TextSelection TextSelection
    {
        get => _textSelection;
        set
        {
            _textSelection = value;
            Canvas?.EditorOverlayChanged();
            OnPropertyChanged(nameof(TextSelection));
        }
    }
    private TextSelection _textSelection;

    public SearchState Search { get; }

    /// <summary>The canvas showing this document; null until it's open, and again once closed.</summary>
    public IEditorCanvas Canvas { get; set; }

    public void ShowPage(int index)
    {
        // Out-of-range requests, such as next page on the last page, are ignored rather than
        // clamped.
        if (index < 0 || index >= PageCount) return;
        Canvas?.EditorShow(index);
    }

    public string SelectedText
    {
        get
        {
            var selection = TextSelection;
            return selection == null ? null : Pdf.Text(selection.Page, selection.Range);
        }
    }

    /// <summary>Selects everything on a page, as Edit ▸ Select All does.</summary>
    public void SelectAllText(int page)
    {
        var count = Pdf.CharacterCount(page);
        // A page with no text leaves the selection as it was.
        if (count <= 0) return;
        var range = new CharRange(0, count);
        TextSelection = new TextSelection(page, range, Pdf.TextRects(page, range));
    }

    // ----------------------------------------------------------- FormFill about to edit

    private Snapshot _formSnapshot;

    /// <summary>
    /// Taken before the engine writes the first keystroke; a snapshot that fails just means that
    /// edit won't be undoable.
    /// </summary>
    public void FormWillEdit()
    {
        try { _formSnapshot = TakeSnapshot(); }
        catch { _formSnapshot = null; }
    }

    void IFormFillDelegate.FormNeedsDisplay(int page, PdfRect rect)
    {
        Canvas?.EditorNeedsDisplay(page, rect);
    }

    void IFormFillDelegate.FormDidChange()
    {
        // Any form edit makes the document differ from the file it was read from.
        _pristine = null;
        _changeStamp++;      // any work begun before this edit is now out of date
        // An undo or redo reopening the document fires this too; it must not become a change of
        // its own or wipe the redo list.
        if (_restoring) { _formSnapshot = null; return; }
        // The first edit since the field was entered becomes an undo step; later ones
        // only count as edits.
        if (_formSnapshot != null)
        {
            var before = _formSnapshot;
            _formSnapshot = null;
            RegisterChange(Strings.Action_FillForm, before);
        }
        else { _changeCount++; EditedChanged?.Invoke(); }
    }

    void IFormFillDelegate.FormWantsCursor(int kind) => Canvas?.EditorCursorChanged(kind);

    void IFormFillDelegate.FormWantsToOpen(Uri url) => LinkOpener.Open(url);

    void IFormFillDelegate.FormWantsToShowPage(int index) => ShowPage(index);

    void IFormFillDelegate.FormWantsNamedAction(string name)
    {
        switch (name)
        {
            // Page steps past either end do nothing, because ShowPage ignores them.
            case "NextPage": ShowPage(CurrentPage + 1); break;
            case "PrevPage": ShowPage(CurrentPage - 1); break;
            case "FirstPage": ShowPage(0); break;
            case "LastPage": ShowPage(PageCount - 1); break;
        }
    }

    /// <summary>
    /// The detail part is left null; the described error is the whole message.
    /// </summary>
    public void RaiseError(Exception error) =>
        ErrorRaised?.Invoke(ErrorText.Describe(error), null);

    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
