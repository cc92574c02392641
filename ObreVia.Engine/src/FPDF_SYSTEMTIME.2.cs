namespace ObreVia.Engine;

using System.Runtime.InteropServices;

/// <summary>Layout of FPDF_SYSTEMTIME, the C OS-abstraction time struct (not the managed
/// SYSTEMTIME).</summary>
[StructLayout(LayoutKind.Sequential)]
#pragma warning disable IDE1006
internal struct FPDF_SYSTEMTIME
{
    /// <summary>Year, e.g. 2026.</summary>
    public ushort Year;
    /// <summary>1-12.</summary>
    public ushort Month;
    /// <summary>0-6, Sunday = 0.</summary>
    public ushort DayOfWeek;
    /// <summary>1-31.</summary>
    public ushort Day;
    /// <summary>
    /// Sequential layout mirrors the native struct, so the field order must not change.
    /// </summary>
    public ushort Hour;
    public ushort Minute;
    public ushort Second;
    /// <summary>0-999.</summary>
    public ushort Milliseconds;
}
#pragma warning restore IDE1006
