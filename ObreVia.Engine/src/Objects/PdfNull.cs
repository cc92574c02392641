/// <summary>
/// Defines the <see langword="namespace" /> used by the PDF engine objects.
/// </summary>
namespace ObreVia.Engine.Objects;

/// <summary>
/// The PDF null object; one shared instance.
/// </summary>
public sealed class PdfNull : PdfObject
{
    private PdfNull()
    {
    }

    /// <summary>
    /// The single null object.
    /// </summary>
    public static readonly PdfNull Instance = new();

    /// <summary>
    /// The same object as <see cref="Instance"/>.
    /// </summary>
    public static PdfNull Value => Instance;
}
