/*
 * Connects one PdfDocument to PDFium's form engine. It sends mouse, key and text input to the
 * widgets on a page, reads field names and values and the focused widget, and answers PDFium's
 * native callbacks. Those callbacks are static and receive only the FPDF_FORMFILLINFO pointer, so
 * the shared Owners map leads each one back to its instance. Notifications reach a weakly held
 * delegate and are posted to the captured SynchronizationContext when one exists. Timers are kept
 * per instance, but their ids come from a counter shared by all instances.
 */
using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>
/// PDFium's interactive form environment: radio buttons, checkboxes, combo boxes and text
/// fields, drawn by and handled through the same PDFium that renders the page.
/// </summary>
public sealed unsafe partial class FormFill
{
    private readonly PdfDocument _document;
    /// <summary>
    /// Held weakly so the form does not keep the delegate alive; every notification re-checks
    /// TryGetTarget and is dropped once the target is gone.
    /// </summary>
    private readonly WeakReference<IFormFillDelegate> _delegate;
    /// <summary>
    /// When null, notifications run synchronously on whichever thread raised them.
    /// </summary>
    private readonly System.Threading.SynchronizationContext? _context;
    /// <summary>
    /// Keyed by the id given to PDFium, so OnKillTimer can find and dispose the matching timer;
    /// Exit disposes any that remain.
    /// </summary>
    private readonly Dictionary<int, System.Threading.Timer> _timers = new();
    /// <summary>
    /// Shared by every FormFill; a callback whose pointer is not registered here is ignored.
    /// </summary>
    private static readonly Dictionary<nint, FormFill> Owners = new();
    /// <summary>
    /// Wraps from int.MaxValue back to 1, so 0 and negative ids are never issued.
    /// </summary>
    private static int _nextTimer = 1;

    /// <summary>The FPDF_FORMHANDLE.</summary>
    public nint Handle { get; }

    /// <summary>
    /// Page the callbacks that take no page argument (<c>GetCurrentPage</c>) resolve to.
    /// </summary>
    public int CurrentPage { get; set; }

    /// <summary>
    /// Runs the document's open action through the form handle and reports 0.
    /// </summary>
    private int DidOpen() { Native.FORM_DoDocumentOpenAction(Handle); return 0; }

    /// <summary>
    /// Timers stop first, then the native environment is exited while the Owners entry still
    /// exists, so callbacks raised during exit still find this instance; only then is the entry
    /// removed and the block freed.
    /// </summary>
    internal void Exit()
    {
        foreach (var timer in _timers.Values) timer.Dispose();
        _timers.Clear();
        Native.FPDFDOC_ExitFormFillEnvironment(Handle);
        Owners.Remove((nint)_info);
        NativeMemory.Free(_info);
    }

    /// <summary>
    /// A null or unregistered pointer yields null, which turns each callback into a no-op.
    /// </summary>
    private static FormFill? Owner(FPDF_FORMFILLINFO* info)
    {
        if (info == null || !Owners.TryGetValue((nint)info, out var owner)) return null;
        return owner;
    }

    /// <summary>
    /// Skips any id that some live form still holds, so ids stay unique across instances; with the
    /// counter at int.MaxValue, that id is returned and the counter resets to 1.
    /// </summary>
    private static int NewTimerId()
    {
        int id;
        do
        {
            id = _nextTimer;
            _nextTimer = _nextTimer == int.MaxValue ? 1 : _nextTimer + 1;
        } while (Owners.Values.Any(form => form._timers.ContainsKey(id)));
        return id;
    }

    /// <summary>Hands the delegate to <paramref name="body"/> on the UI context, posting when there is one.</summary>
    private void OnUi(Action<IFormFillDelegate> body)
    {
        // Without a context, the body runs immediately on the current thread.
        if (_context == null)
        {
            if (_delegate.TryGetTarget(out var target)) body(target);
            return;
        }
        // Post is asynchronous, so the delegate is resolved again inside the posted callback
        // because it may be collected by then.
        _context.Post(_ =>
        {
            if (_delegate.TryGetTarget(out var posted)) body(posted);
        }, null);
    }

    /// <summary>Like <see cref="OnUi"/>, but runs at once when already on the UI context.</summary>
    private void OnUiNow(Action<IFormFillDelegate> body)
    {
        // Only calls made off the UI context are posted; on it, or without a context, the body
        // runs before the caller continues.
        if (_context != null && System.Threading.SynchronizationContext.Current != _context)
        {
            OnUi(body);
            return;
        }
        if (_delegate.TryGetTarget(out var target)) body(target);
    }

    //
    // Form operations.
    //

    /// <summary>What kind of form widget lies at this point, or none.</summary>
    public int? FieldType(int page, PdfPoint point)
        => _document.WithPage(page, p =>
        {
            var type = Native.FPDFPage_HasFormFieldAtPoint(Handle, p.Handle, point.X, point.Y);
            // Results at or below FPDF_FORMFIELD_UNKNOWN, including PDFium's -1 for no field,
            // become null.
            return type <= Native.FPDF_FORMFIELD_UNKNOWN ? (int?)null : type;
        });

    /// <summary>
    /// Press the left button. Returns whether PDFium handled the click.
    /// </summary>
    public bool MouseDown(int page, PdfPoint point, int modifiers, int clickCount) =>
        _document.WithPage(page, p =>
        {
            // Set before dispatch so OnGetCurrentPage resolves to this page for callbacks raised
            // during the click.
            CurrentPage = page;
            // A clickCount of exactly 2 sends a double-click in place of the press; a count of 3
            // or more goes as an ordinary press.
            return clickCount == 2
                ? Native.FORM_OnLButtonDoubleClick(Handle, p.Handle, modifiers, point.X, point.Y) != 0
                : Native.FORM_OnLButtonDown(Handle, p.Handle, modifiers, point.X, point.Y) != 0;
        });

    public bool MouseUp(int page, PdfPoint point, int modifiers) =>
        _document.WithPage(page, p => Native.FORM_OnLButtonUp(Handle, p.Handle, modifiers, point.X, point.Y) != 0);

    public bool MouseMoved(int page, PdfPoint point, int modifiers) =>
        _document.WithPage(page, p => Native.FORM_OnMouseMove(Handle, p.Handle, modifiers, point.X, point.Y) != 0);

    /// <summary>
    /// A keyboard event aimed at the focused text field.
    /// </summary>
    public bool Key(int code, int page, int modifiers) =>
        _document.WithPage(page, p =>
        {
            var handled = Native.FORM_OnKeyDown(Handle, p.Handle, code, modifiers) != 0;
            // A keystroke is key-down, character, key-up: Back deletes before the caret and Enter breaks
            // a line on the character (Tab moves to the next field on the key-down).
            if (code is 8 or 9 or 13) handled |= Native.FORM_OnChar(Handle, p.Handle, code, modifiers) != 0;
            // Key-up is always sent, but its result is ignored; handled reflects only key-down and
            // the character event.
            Native.FORM_OnKeyUp(Handle, p.Handle, code, modifiers);
            return handled;
        });

    /// <summary>
    /// Replaces the focused field's selection, or inserts at the caret when nothing is selected.
    /// </summary>
    public void Insert(string text, int page) =>
        _document.WithPage(page, p => Native.FORM_ReplaceSelection(Handle, p.Handle, text));

    public void SelectAll(int page) =>
        _document.WithPage(page, p => Native.FORM_SelectAllText(Handle, p.Handle));

    /// <summary>Selected text of the focused field, for the editing menu's Copy.</summary>
    public string SelectedText(int page) =>
        _document.WithPage(page, p => Pdfium.Pdfium.ReadWideBytes((buffer, length) =>
            Native.FORM_GetSelectedText(Handle, p.Handle, (void*)buffer, length))) ?? "";

    /// <summary>The page holding the focused form widget, or null when nothing is focused.</summary>
    public int? FocusedPage
    {
        get => Pdfium.Pdfium.Run<int?>(() =>
        {
            int pageIndex = -1;
            nint annot = 0;
            // Reports null when PDFium fails or no widget has focus.
            if (Native.FORM_GetFocusedAnnot(Handle, &pageIndex, &annot) == 0 || annot == 0) return null;
            // The annotation handle is closed even though only the page index is used, so each
            // query leaks nothing.
            Native.FPDFPage_CloseAnnot(annot);
            return pageIndex < 0 ? null : pageIndex;
        });
    }

    /// <summary>
    /// FORM_ForceToKillFocus, wrapped in KeepingPages.
    /// </summary>
    public void EndEditing() => Pdfium.Pdfium.Run(() => _document.KeepingPages(() => Native.FORM_ForceToKillFocus(Handle)));

    //
    // Inspection.
    //

    public List<FormFieldInfo> Fields(int page) =>
        _document.WithPage(page, p =>
        {
            var fields = new List<FormFieldInfo>();
            // Clamped so PDFium's -1 failure result gives zero iterations.
            int count = Math.Max(Native.FPDFPage_GetAnnotCount(p.Handle), 0);
            for (int i = 0; i < count; i++)
            {
                nint annot = Native.FPDFPage_GetAnnot(p.Handle, i);
                if (annot == 0) continue;
                // The finally block closes every opened annotation, including the non-widgets
                // skipped by continue.
                try
                {
                    if (Native.FPDFAnnot_GetSubtype(annot) != Native.FPDF_ANNOT_WIDGET) continue;
                    var name = ReadWide((buffer, length) => Native.FPDFAnnot_GetFormFieldName(Handle, annot, (ushort*)buffer, length));
                    var value = ReadWide((buffer, length) => Native.FPDFAnnot_GetFormFieldValue(Handle, annot, (ushort*)buffer, length));
                    fields.Add(new FormFieldInfo(
                        name,
                        Native.FPDFAnnot_GetFormFieldType(Handle, annot),
                        value,
                        Native.FPDFAnnot_IsChecked(Handle, annot) != 0));
                }
                finally
                {
                    Native.FPDFPage_CloseAnnot(annot);
                }
            }
            return fields;
        }) ?? new List<FormFieldInfo>();

    internal static string ReadWide(Func<nint, uint, uint> call) => Pdfium.Pdfium.ReadWideBytes(call);

    //
    // Callbacks PDFium invokes for us.
    //

    [UnmanagedCallersOnly]
    private static void OnInvalidate(FPDF_FORMFILLINFO* info, nint page, double left, double top, double right, double bottom)
    {
        // A zero page handle is ignored, and the next line drops pages this document has not
        // loaded.
        if (Owner(info) is not { } form || page == 0) return;
        if (form._document.LoadedPageIndex(page) is not { } index) return;
        // PDFium passes left, top, right, bottom, while FromEdges takes left, bottom, right, top,
        // so the arguments are reordered.
        var rect = PdfRect.FromEdges(left, bottom, right, top);
        form.OnUi(d => d.FormNeedsDisplay(index, rect));
    }

    [UnmanagedCallersOnly]
    private static void OnSetCursor(FPDF_FORMFILLINFO* info, int kind)
    {
        if (Owner(info) is { } form) form.OnUi(d => d.FormWantsCursor(kind));
    }

    [UnmanagedCallersOnly]
    private static void OnKillTimer(FPDF_FORMFILLINFO* info, int id)
    {
        if (Owner(info) is not { } form) return;
        // Unknown ids are ignored; the timer leaves the map before it is disposed.
        if (form._timers.Remove(id, out var timer)) timer.Dispose();
    }

    [UnmanagedCallersOnly]
    private static FPDF_SYSTEMTIME OnGetLocalTime(FPDF_FORMFILLINFO* info)
    {
        // .NET DayOfWeek counts from Sunday as 0, the same base SYSTEMTIME uses, so the cast needs
        // no offset.
        var now = DateTime.Now;
        return new FPDF_SYSTEMTIME
        {
            Year = (ushort)now.Year,
            Month = (ushort)now.Month,
            DayOfWeek = (ushort)now.DayOfWeek,
            Day = (ushort)now.Day,
            Hour = (ushort)now.Hour,
            Minute = (ushort)now.Minute,
            Second = (ushort)now.Second,
            Milliseconds = (ushort)now.Millisecond,
        };
    }

    [UnmanagedCallersOnly]
    private static void OnChange(FPDF_FORMFILLINFO* info)
    {
        // Uses OnUiNow so that, on the UI context, the delegate learns of the change before PDFium
        // continues.
        if (Owner(info) is { } form) form.OnUiNow(d => d.FormDidChange());
    }

    [UnmanagedCallersOnly]
    private static nint OnGetPage(FPDF_FORMFILLINFO* info, nint document, int index)
        => Owner(info) is { } form && form._document.Page(index) is { } page ? page.Handle : 0;

    [UnmanagedCallersOnly]
    private static nint OnGetCurrentPage(FPDF_FORMFILLINFO* info, nint document)
        => Owner(info) is { } form && form._document.Page(form.CurrentPage) is { } page ? page.Handle : 0;

    [UnmanagedCallersOnly]
    private static int OnGetRotation(FPDF_FORMFILLINFO* info, nint page) => 0;

    [UnmanagedCallersOnly]
    private static void OnExecuteNamedAction(FPDF_FORMFILLINFO* info, byte* name)
    {
        if (Owner(info) is not { } form || name is null) return;
        // Decoded as ANSI; the null check above prevents reading a null pointer.
        var action = Marshal.PtrToStringAnsi((nint)name) ?? "";
        form.OnUi(d => d.FormWantsNamedAction(action));
    }

    [UnmanagedCallersOnly]
    private static void OnSetTextFieldFocus(FPDF_FORMFILLINFO* info, ushort* value, uint length, int isFocus)
    {
    }

    [UnmanagedCallersOnly]
    private static void OnDoURIAction(FPDF_FORMFILLINFO* info, byte* uri)
    {
        if (Owner(info) is not { } form || uri is null) return;
        // The string is trimmed and must parse as an absolute URI, so a relative path such as
        // "docs/a.pdf" is dropped.
        if (!Uri.TryCreate(Marshal.PtrToStringAnsi((nint)uri)?.Trim(), UriKind.Absolute, out var url)) return;
        form.OnUi(d => d.FormWantsToOpen(url));
    }

    [UnmanagedCallersOnly]
    private static void OnDoGoToAction(FPDF_FORMFILLINFO* info, int index, int zoomMode, float* position, int count)
    {
        // Only the page index is forwarded; zoom mode and position values are ignored.
        if (Owner(info) is { } form) form.OnUi(d => d.FormWantsToShowPage(index));
    }
}
