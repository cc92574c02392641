using ObreVia.Engine.Compare;

namespace ObreVia.Engine.Redaction;

/// <summary>
/// Kinds of text a redaction search can look for.
/// </summary>
public enum RedactionFind
{
    Words = 0,
    Email = 1,
    Phone = 2,
    WebAddress = 3,
    Iban = 4,
    CardNumber = 5
}
