/*
 * Members take implicit values from zero in declared order, so reordering renumbers them.
 */
namespace ObreVia.Engine;

/// <summary>Why a document operation failed.</summary>
public enum PdfError
{
    PasswordRequired,
    UnsupportedSecurity,
    Damaged,
    NotFound,
    SaveFailed,
    PagesNotMoved,
    PagesNotCopied,
    PageNotAdded,
    PictureNotRead,
    OperationFailed,
}
