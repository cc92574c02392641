using ObreVia.Engine.Compare;

namespace ObreVia.Engine.Redaction;

/// <summary>A redactable category — one that can be switched on as a whole.</summary>
public static class RedactionFinds
{
    /// <summary>
    /// Only these five kinds map to a category. Any other kind gives null and cannot be switched on
    /// as a whole.
    /// </summary>
    public static RedactionFind? Of(SensitiveKind kind) => kind switch
    {
        SensitiveKind.Email => RedactionFind.Email,
        SensitiveKind.Phone => RedactionFind.Phone,
        SensitiveKind.WebAddress => RedactionFind.WebAddress,
        SensitiveKind.Iban => RedactionFind.Iban,
        SensitiveKind.CardNumber => RedactionFind.CardNumber,
        _ => null,
    };
}
