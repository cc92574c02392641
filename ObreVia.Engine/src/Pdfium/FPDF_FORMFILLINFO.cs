using System.Runtime.InteropServices;

namespace ObreVia.Engine.Pdfium;

/// <summary>
/// FPDF_FORMFILLINFO, version 1: the callbacks pdfium's form environment calls. Version 1 is the
/// stable part, all a build without XFA reads; the struct ends where version 2's fields begin.
/// Passed by layout: field order and sizes must stay as they are. Unset callbacks stay null.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FPDF_FORMFILLINFO
{
    public int version;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, void> Release;
    /// <summary>Page, then left, top, right, bottom in page space.</summary>
    public delegate* unmanaged<FPDF_FORMFILLINFO*, nint, double, double, double, double, void> FFI_Invalidate;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, nint, double, double, double, double, void> FFI_OutputSelectedRect;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, int, void> FFI_SetCursor;
    /// <summary>Interval in milliseconds and the callback to call with the timer id; returns the id, 0 for none.</summary>
    public delegate* unmanaged<FPDF_FORMFILLINFO*, int, delegate* unmanaged<int, void>, int> FFI_SetTimer;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, int, void> FFI_KillTimer;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, FPDF_SYSTEMTIME> FFI_GetLocalTime;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, void> FFI_OnChange;
    /// <summary>Document and page index; returns the page handle.</summary>
    public delegate* unmanaged<FPDF_FORMFILLINFO*, nint, int, nint> FFI_GetPage;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, nint, nint> FFI_GetCurrentPage;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, nint, int> FFI_GetRotation;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, byte*, void> FFI_ExecuteNamedAction;
    /// <summary>The UTF-16 value, its length (C <c>unsigned long</c>, read as its low half) and whether focus came or went.</summary>
    public delegate* unmanaged<FPDF_FORMFILLINFO*, ushort*, uint, int, void> FFI_SetTextFieldFocus;
    public delegate* unmanaged<FPDF_FORMFILLINFO*, byte*, void> FFI_DoURIAction;
    /// <summary>Page index, zoom mode, position array and its length.</summary>
    public delegate* unmanaged<FPDF_FORMFILLINFO*, int, int, float*, int, void> FFI_DoGoToAction;
    /// <summary>IPDF_JSPLATFORM*; null runs no JavaScript.</summary>
    public void* m_pJsPlatform;
}
