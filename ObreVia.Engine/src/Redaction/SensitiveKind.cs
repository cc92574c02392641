namespace ObreVia.Engine.Redaction;

/// <summary>The kinds of sensitive text a search can find.</summary>
public enum SensitiveKind
{
    /// <summary>
    /// Built-in pattern kinds come first, then Words; values follow this order.
    /// </summary>
    Email,
    Phone,
    Url,
    Ip,
    Iban,
    Card,
    /// <summary>Words of the user's own, not a built-in pattern.</summary>
    Words,
}
