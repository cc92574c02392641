namespace ObreVia.Engine.Text;

/// <summary>
/// A page's content: its operations in order, each with the span of the content it was read from, so
/// edits can be applied by splicing bytes in rather than rewriting the stream.
/// </summary>
public sealed class ContentStream
{
    public byte[] Bytes { get; }

    public IReadOnlyList<Operation> Operations { get; }

    public ContentStream(byte[] bytes)
    {
        // The bytes are kept so that Start and End offsets keep referring to this exact content.
        Bytes = bytes;
        Operations = new ContentReader(bytes).ReadOperations();
    }
}
