using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Reduce;

/// <summary>
/// The outcome of reducing a document: the new file and what the reducer changed.
/// </summary>
/// <param name="Data">The reduced file.</param>
/// <param name="OriginalSize">The size of the file before reducing.</param>
/// <param name="PicturesReduced">Photographs that were resampled and re-encoded.</param>
/// <param name="FontsSubset">Embedded fonts that were cut down to the glyphs the pages use.</param>
/// <param name="ObjectsRemoved">Objects that nothing references anymore.</param>
public sealed record ReductionResult(
    byte[] Data,
    long OriginalSize,
    int PicturesReduced,
    int FontsSubset,
    int ObjectsRemoved)
{
    /// <summary>The size of the reduced file in bytes.</summary>
    public long ReducedSize => Data.Length;

    /// <summary>True when the reduced file is actually smaller than the original.</summary>
    public bool IsSmaller => Data.Length < OriginalSize;

    /// <summary>The bytes gained, never below zero.</summary>
    public long Saved => Math.Max(OriginalSize - Data.Length, 0);
}

/// <summary>
/// Reduces the size of a finished document without changing what it shows.
/// </summary>
/// <remarks>
/// Each photograph is resampled to the target resolution and carried as baseline JPEG, fonts are
/// cut down to the glyphs the pages actually use, objects nothing references anymore are dropped,
/// and the file is rewritten compact.
/// </remarks>
public static class FileSizeReducer
{
    /// <summary>
    /// Reduces a document file: resamples the photographs and encodes them as DCT baseline JPEG,
    /// subsets the embedded fonts, drops unreferenced (dead) objects and rewrites the file.
    /// </summary>
    /// <param name="file">The document to reduce.</param>
    /// <param name="level">How far the reducer goes.</param>
    /// <param name="password">The password of the document, needed to reduce an encrypted one.</param>
    /// <param name="codec">The picture codec to use.</param>
    /// <param name="cancel">Stops a long run.</param>
    public static ReductionResult Reduce(byte[] file, ReductionLevel level, string? password = null, IPictureCodec? codec = null, CancellationToken cancel = default)
        => Reduce(file, ReductionSettings.For(level), password, codec, cancel);

    /// <summary>
    /// Reduces with explicit settings, see <see cref="ReductionSettings"/>.
    /// </summary>
    public static ReductionResult Reduce(byte[] file, ReductionSettings settings, string? password = null, IPictureCodec? codec = null, CancellationToken cancel = default)
    {
        // The original texts are kept across the rewrite as a safety net, nothing in the reduction
        // may ever silently change what the document says.
        var texts = PageTexts(file, password);
        // Cancellation is checked after the reference texts are read and before the first run.
        cancel.ThrowIfCancellationRequested();

        // A run that does not read back as the original is tried once more the other way.
        var job = new ReductionJob(file, password, settings, codec, true, cancel);
        // The first run passes true; only if it fails the check is a second run made with false.
        var data = job.Run();
        if(!ReadsBack(data, password, texts))
        {
            job = new ReductionJob(file, password, settings, codec, false, cancel);
            data = job.Run();
            // If both runs fail the check, an exception is thrown instead of returning a file that
            // reads differently.
            if(!ReadsBack(data, password, texts))
                throw new PdfException(PdfError.OperationFailed, "The reduced file did not read back as the original.");
        }

        // The counts come from the same job whose data is returned.
        return new ReductionResult(data, file.Length, job.PicturesReduced, job.FontsSubset, job.ObjectsRemoved);
    }

    /// <summary>
    /// The text of every page, the reference the reduced file is checked against.
    /// </summary>
    private static string[] PageTexts(byte[] file, string? password)
    {
        using var document = new PdfDocument(file, password);
        return Enumerable.Range(0, document.PageCount).Select(document.PageText).ToArray();
    }

    /// <summary>
    /// True when the reduced file opens and reads back to what the original said, page by page.
    /// </summary>
    internal static bool ReadsBack(byte[] data, string? password, string[] texts)
    {
        try
        {
            // An encrypted file is checked with the same password it was opened with.
            if(PdfFile.Open(data, password, false).Catalog is null)
                return false;

            using var document = new PdfDocument(data, password);
            // A page count change alone fails the check.
            if(document.PageCount != texts.Length)
                return false;

            for(var page = 0; page < texts.Length; page++)
            {
                // Texts are compared ordinally per page; any difference fails.
                if(document.PageText(page) != texts[page])
                    return false;
            }

            return true;
        }
        catch(PdfException)
        {
            // Only PdfException counts as a failed read-back; other exceptions propagate.
            return false;
        }
    }
}
