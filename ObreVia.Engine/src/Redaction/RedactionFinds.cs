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
        SensitiveKind.Url => RedactionFind.WebAddress,
        SensitiveKind.Iban => RedactionFind.Iban,
        SensitiveKind.Card => RedactionFind.CardNumber,
        _ => null,
    };

    /// <summary>The pattern a category looks for; null for the words and the options.</summary>
    public static SensitiveKind? Pattern(RedactionFind find) => find switch
    {
        RedactionFind.Email => SensitiveKind.Email,
        RedactionFind.Phone => SensitiveKind.Phone,
        RedactionFind.WebAddress => SensitiveKind.Url,
        RedactionFind.Iban => SensitiveKind.Iban,
        RedactionFind.CardNumber => SensitiveKind.Card,
        _ => null,
    };
}
