/*
 * Holds the state that redaction passes share: the source file, a PdfUpdate store that resolves
 * objects, the report, the cancellation token and the set of removed object numbers. It also
 * creates one ImageRedactor per context and caches font metrics so each font is decoded once per
 * run.
 */
using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Redaction;

/// <summary>
/// Shared state passed between redaction passes.
/// </summary>
internal sealed class RedactionContext
{
    private ImageRedactor? _images;
    private readonly Dictionary<int, FontMetrics> _fontsByNumber;
    private readonly Dictionary<PdfDictionary, FontMetrics> _fontsByObject;

    public RedactionContext(PdfFile file, CancellationToken cancel)
    {
        File = file;
        Store = new PdfUpdate(file);
        Report = new RedactionReport();
        Cancel = cancel;
        Removed = new HashSet<int>();
        _fontsByNumber = new Dictionary<int, FontMetrics>();
        // Direct font dictionaries are keyed by instance identity, so two separate dictionaries
        // with equal contents still get separate entries.
        _fontsByObject = new Dictionary<PdfDictionary, FontMetrics>(ReferenceEqualityComparer.Instance);
    }

    public PdfFile File { get; }

    public PdfUpdate Store { get; }

    public RedactionReport Report { get; }

    public CancellationToken Cancel { get; }

    public HashSet<int> Removed { get; }

    /// <summary>
    /// Created on first access and bound to this context, so later accesses reuse the same
    /// redactor.
    /// </summary>
    public ImageRedactor Images => _images ??= new ImageRedactor(this);

    /// <summary>
    /// Resolution goes through Store rather than File.
    /// </summary>
    public PdfObject? Resolve(PdfObject? value) => Store.Resolve(value);

    /// <summary>
    /// Returns the metrics of a font, cached by object number for references and by identity for direct dictionaries.
    /// </summary>
    public FontMetrics? Font(PdfObject? value)
    {
        if (value is PdfReference reference)
        {
            // The key is the object number alone; the generation of the reference is not part of
            // it.
            if (_fontsByNumber.TryGetValue(reference.Number, out var cached))
            {
                return cached;
            }
            // A reference that does not resolve to a dictionary yields null and is not cached, so
            // it is resolved again on every later call.
            var metrics = Resolve(reference) is PdfDictionary resolved
                ? new FontMetrics(FontCodec.For(resolved, Resolve))
                : null;
            if (metrics is not null)
            {
                _fontsByNumber[reference.Number] = metrics;
            }
            return metrics;
        }

        if (value is PdfDictionary dictionary)
        {
            if (_fontsByObject.TryGetValue(dictionary, out var cached))
            {
                return cached;
            }
            var metrics = new FontMetrics(FontCodec.For(dictionary, Resolve));
            _fontsByObject[dictionary] = metrics;
            return metrics;
        }

        return null;
    }
}
