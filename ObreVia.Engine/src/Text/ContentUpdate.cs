using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Text;

/// <summary>
/// Reads a page's content and replaces it, in one incremental update.
/// </summary>
public sealed class ContentUpdate
{
    private readonly PdfFile _file;
    private readonly PdfUpdate _update;

    /// <exception cref="PdfException">Wrong password, or the data is not a PDF.</exception>
    public ContentUpdate(byte[] data, string? password)
    {
        // Any failure other than a PdfException while opening is reported as damaged data.
        try { _file = PdfFile.Open(data, password, true); }
        catch (PdfException) { throw; }
        catch (Exception error) { throw new PdfException(PdfError.Damaged, error.Message); }
        _update = new PdfUpdate(_file);
    }

    private (PdfReference reference, PdfDictionary page) PageAt(int index)
    {
        List<PdfReference> pages = _file.Pages();
        if (index < 0 || index >= pages.Count)
            throw new PdfException(PdfError.NotFound, "There is no such page.");
        if (_update.Resolve(pages[index]) is not PdfDictionary page)
            throw new PdfException(PdfError.Damaged, "The page could not be read.");
        return (pages[index], page);
    }

    /// <summary>The page's own content, its streams decoded and joined; see <see cref="Joined"/>.</summary>
    public byte[] Content(int page) => Joined(ContentStreams(page));

    /// <summary>
    /// The page's content streams joined into one, with a space at each joint so the last token of one
    /// stream does not run into the first of the next.
    /// </summary>
    public static byte[] Joined(IReadOnlyList<byte[]> streams)
    {
        List<byte> joined = [];
        for (int index = 0; index < streams.Count; index++)
        {
            // The separator keeps the last token of one stream from merging with the first of the
            // next.
            if (index > 0) joined.Add((byte)' ');
            joined.AddRange(streams[index]);
        }
        return joined.ToArray();
    }

    /// <summary>
    /// Whether <paramref name="content"/> is exactly what <see cref="Joined"/> would give these same
    /// streams: the length a join of <paramref name="streams"/> would have, a separator space at every
    /// joint and the bytes of those streams elsewhere.
    /// </summary>
    public static bool JoinedEquals(IReadOnlyList<byte[]> streams, byte[] content)
    {
        // A join has one separator for each joint and none for zero or one stream; the arithmetic
        // is done in long so large streams cannot overflow.
        long expected = Math.Max(streams.Count - 1, 0)
            + streams.Sum(s => (long)s.Length);
        if (expected != content.Length) return false;

        int at = 0;
        for (int index = 0; index < streams.Count; index++)
        {
            if (index > 0)
            {
                // The length check above guarantees that this index and the span below stay in
                // range.
                if (content[at] != ' ') return false;
                at++;
            }
            if (!content.AsSpan(at, streams[index].Length).SequenceEqual(streams[index])) return false;
            at += streams[index].Length;
        }
        return true;
    }

    /// <summary>
    /// The page's content streams decoded, in document order: the source the other methods here read.
    /// </summary>
    public List<byte[]> ContentStreams(int page)
    {
        PdfDictionary dictionary = PageAt(page).page;
        PdfObject? contents = _update.Resolve(dictionary["Contents"]);

        var streams = new List<byte[]>();
        // Contents may be a single stream or an array; array items that do not resolve to streams
        // are skipped, and with no Contents the list is empty.
        if (contents is PdfStream single)
            streams.Add(_file.Decoded(single));
        else if (contents is PdfArray array)
            foreach (PdfObject item in array.Items)
                if (_update.Resolve(item) is PdfStream stream)
                    streams.Add(_file.Decoded(stream));
        return streams;
    }

    /// <summary>Replaces the page's content with a single new stream, Flate-compressed.</summary>
    public void SetContent(int page, byte[] content)
    {
        (PdfReference reference, PdfDictionary dictionary) = PageAt(page);
        // One new stream replaces the whole Contents entry, so the joined edit takes the place of
        // every stream it was built from.
        PdfStream stream = new(new()
        {
            ["Filter"] = new PdfName("FlateDecode"),
        }, StreamFilters.Deflate(content));

        // The page is changed through a copy set in the update rather than in place.
        PdfDictionary replacement = dictionary.Copy();
        replacement["Contents"] = _update.Add(stream);
        _update.Set(reference, replacement);
    }

    public byte[] Save() => _update.Save(out _);
}
