namespace ObreVia.Engine;

/// <summary>
/// What kind of form field a widget belongs to, numbered as pdfium's FPDF_FORMFIELD_* values.
/// </summary>
public enum FormFieldKind
{
    Unknown = 0,
    PushButton = 1,
    CheckBox = 2,
    RadioButton = 3,
    ComboBox = 4,
    ListBox = 5,
    TextField = 6,
    Signature = 7,
}
