using System.Runtime.InteropServices;

namespace ObreVia.Engine;

/// <summary>
/// Eight ushorts in this order, matching the native struct field for field.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FPDF_SYSTEMTIME
{
    public ushort Year;
    public ushort Month;
    public ushort DayOfWeek;
    public ushort Day;
    public ushort Hour;
    public ushort Minute;
    public ushort Second;
    public ushort Milliseconds;
}
