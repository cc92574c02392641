using System.Runtime.InteropServices;
using ObreVia.Engine.Pdfium;

namespace ObreVia.Engine;

/// <summary>
/// The form environment's start: the callback table handed to PDFium and the timers it asks for.
/// </summary>
public sealed unsafe partial class FormFill
{
    /// <summary>
    /// The callback table PDFium keeps for the environment's lifetime: in native memory, so it
    /// never moves, and freed by <see cref="Exit"/>.
    /// </summary>
    private readonly FPDF_FORMFILLINFO* _info;

    /// <summary>
    /// Starts PDFium's form environment for <paramref name="document"/>. Called under the pdfium
    /// gate from the UI thread, whose context the delegate's notifications are posted to.
    /// </summary>
    internal FormFill(PdfDocument document, IFormFillDelegate formDelegate)
    {
        _document = document;
        _delegate = new WeakReference<IFormFillDelegate>(formDelegate);
        _context = System.Threading.SynchronizationContext.Current;
        _info = (FPDF_FORMFILLINFO*)NativeMemory.AllocZeroed((nuint)sizeof(FPDF_FORMFILLINFO));
        _info->version = 1;
        _info->FFI_Invalidate = &OnInvalidate;
        _info->FFI_SetCursor = &OnSetCursor;
        _info->FFI_SetTimer = &OnSetTimer;
        _info->FFI_KillTimer = &OnKillTimer;
        _info->FFI_GetLocalTime = &OnGetLocalTime;
        _info->FFI_OnChange = &OnChange;
        _info->FFI_GetPage = &OnGetPage;
        _info->FFI_GetCurrentPage = &OnGetCurrentPage;
        _info->FFI_GetRotation = &OnGetRotation;
        _info->FFI_ExecuteNamedAction = &OnExecuteNamedAction;
        _info->FFI_SetTextFieldFocus = &OnSetTextFieldFocus;
        _info->FFI_DoURIAction = &OnDoURIAction;
        _info->FFI_DoGoToAction = &OnDoGoToAction;
        // Registered before the environment starts, because PDFium may call back while starting.
        Owners[(nint)_info] = this;
        Handle = Native.FPDFDOC_InitFormFillEnvironment(document.Handle, _info);
        DidOpen();
    }

    /// <summary>
    /// A repeating timer for PDFium (the caret's blink, for one). Each tick calls PDFium back under
    /// the pdfium gate, and only while the timer is still this form's.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int OnSetTimer(FPDF_FORMFILLINFO* info, int elapse, delegate* unmanaged<int, void> callback)
    {
        if (Owner(info) is not { } form || callback == null) return 0;
        int id = NewTimerId();
        nint tick = (nint)callback;
        form._timers[id] = new System.Threading.Timer(_ => Pdfium.Pdfium.Run(() =>
        {
            // A timer killed, or a form exited, since the tick was queued is not called back.
            if (form._timers.ContainsKey(id)) ((delegate* unmanaged<int, void>)tick)(id);
        }), null, elapse, elapse);
        return id;
    }
}
