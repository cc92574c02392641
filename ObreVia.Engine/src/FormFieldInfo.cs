namespace ObreVia.Engine;

/// <summary>
/// One AcroForm field: its name, kind, text value and whether it is checked.
/// </summary>
public sealed record FormFieldInfo(string Name, FormFieldKind Type, string? Value, bool IsChecked);
