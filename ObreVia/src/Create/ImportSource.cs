using ObreVia.Engine;

namespace ObreVia.Create;

/// <summary>
/// Whatever goes into a document being edited: a picture on a page of its own size, or the pages
/// of a PDF. The document behind a PDF stays open until this is disposed.
/// </summary>
public sealed class ImportSource : IDisposable
{
    private readonly PdfDocument _pdf;
    private readonly ImagePage _image;

    private ImportSource(PdfDocument pdf, ImagePage image)
    {
        _pdf = pdf;
        _image = image;
    }

    /// <summary>
    /// By the extension, or else by the header: a renamed file is still what its bytes say it is.
    /// </summary>
    public static bool IsPdf(string path)
    {
        // The extension is compared case-insensitively, so ".PDF" counts as a PDF.
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> header = stackalloc byte[5];
            // A file shorter than five bytes, or one that cannot be opened, is not taken as a PDF.
            return stream.Read(header) == 5 && header.SequenceEqual("%PDF-"u8);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The pages a file offers to put into a document, PDFs and pictures alike.
    /// <paramref name="askPassword"/> runs when the document will not open without one, with the
    /// file's name and whether an earlier try was refused; when it returns nothing, so does this.
    /// Anything else that fails to open throws.
    /// </summary>
    public static ImportSource Load(string path, Func<string, bool, string> askPassword)
    {
        if (IsPdf(path))
        {
            // The file is read once, and the same bytes are reused for every password try.
            var bytes = File.ReadAllBytes(path);
            try
            {
                return new ImportSource(new PdfDocument(bytes, null), null);
            }
            catch (PdfException exception) when (exception.Error == PdfError.PasswordRequired)
            {
                // False on the first prompt, true after any password was refused.
                var asked = false;
                while (askPassword(Path.GetFileName(path), asked) is { } password)
                {
                    try
                    {
                        return new ImportSource(new PdfDocument(bytes, password), null);
                    }
                    catch (PdfException)
                    {
                        // Any failure with a password counts as a refusal and asks again.
                        asked = true;
                    }
                }

                // The caller gets null when the prompt gives nothing; other open errors throw out
                // of this method.
                return null;
            }
        }

        // Whatever is not a PDF goes to the image loader, which throws on bytes no codec reads.
        return new ImportSource(null, ImagePage.Load(path));
    }

    /// <summary>
    /// Inserts the pages at <paramref name="index"/>, in order, and returns how many there are:
    /// all pages of the PDF, or a single page with the picture.
    /// </summary>
    public int Insert(PdfDocument document, int index)
    {
        if (_pdf != null)
        {
            // The count is taken from the source PDF before anything is imported.
            var count = _pdf.PageCount;
            document.ImportPages(_pdf, null, index);
            return count;
        }

        document.InsertImagePage(index, _image.PageSize, _image.Jpeg, _image.Pixels);
        return 1;
    }

    /// <summary>
    /// Only a PDF holds resources; a picture page has nothing to dispose.
    /// </summary>
    public void Dispose() => _pdf?.Dispose();
}
