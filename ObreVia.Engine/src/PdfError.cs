namespace ObreVia.Engine;

/// <summary>Why a document operation failed.</summary>
/// <remarks>
/// Values follow declaration order from zero; inserting a member shifts the number of every later
/// one. Callers branch on these values, so keep existing names stable.
/// </remarks>
public enum PdfError
{
    PasswordRequired,
    UnsupportedSecurity,
    /// <summary>The file could not be opened.</summary>
    Damaged,
    NotFound,
    SaveFailed,
    /// <summary>The named pages of this document could not be reordered, and it is left as it was.</summary>
    PagesNotMoved,
    /// <summary>The named pages of another document could not be copied, and this one is left as it was.</summary>
    PagesNotCopied,
    /// <summary>A blank page could not be added, and this document is left as it was.</summary>
    PageNotAdded,
    /// <summary>A picture could not be drawn onto a page.</summary>
    PictureNotRead,
    /// <summary>A change to a text block could not be made; the document is left as it was.</summary>
    OperationFailed,
    /// <summary>A page could not be drawn to pixels.</summary>
    RenderFailed,
}
