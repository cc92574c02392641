namespace ObreVia.Engine.Redaction;

/// <summary>
/// Kinds of text a redaction search can look for, and the options of its word search.
/// </summary>
public enum RedactionFind
{
    /// <summary>Nothing to look for; a query holding only this is empty.</summary>
    None = -1,
    /// <summary>The words typed; asked for in a query, a word matches only as a whole word.</summary>
    Words = 0,
    Email = 1,
    Phone = 2,
    WebAddress = 3,
    Iban = 4,
    CardNumber = 5,
    /// <summary>A query option: the words match only in the case they were typed.</summary>
    Case = 6,
    /// <summary>A query option: each digit in a word stands for any digit, so "0000" finds every four-digit run.</summary>
    Digits = 7,
}
