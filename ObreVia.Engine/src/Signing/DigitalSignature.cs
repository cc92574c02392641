using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace ObreVia.Engine.Signing;

/// <summary>One text line of a signature appearance.</summary>
public sealed record AppearanceLine(string Text, PdfPoint Baseline, double Size);

/// <summary>
/// A field appearance. Drawing commands use the ink colour; text lines and text drawing use their own colour.
/// </summary>
public sealed record SignatureAppearance(
    PdfSize Size,
    IReadOnlyList<VectorPath> Drawing,
    Rgba Ink,
    IReadOnlyList<AppearanceLine> Lines,
    Rgba TextColor,
    IReadOnlyList<VectorPath> TextDrawing);

/// <summary>Input for one digital signature.</summary>
public sealed record SignatureRequest
{
    /// <summary>Zero-based page index of the visual placeholder.</summary>
    public required int Page { get; init; }

    /// <summary>Placeholder rectangle in PDF points; defaults to <see cref="PdfRect.Empty"/>.</summary>
    public PdfRect Rect { get; init; } = PdfRect.Empty;

    /// <summary>Certificate used to sign; it carries the private key unless <see cref="PrivateKey"/> is given.</summary>
    public required X509Certificate2 Certificate { get; init; }

    /// <summary>The signing key when the certificate does not carry it, such as a key kept on a token.</summary>
    public AsymmetricAlgorithm? PrivateKey { get; init; }

    /// <summary>Extra certificates embedded alongside the signer.</summary>
    public IReadOnlyList<X509Certificate2> Chain { get; init; } = [];

    /// <summary>Signer name.</summary>
    public required string SignerName { get; init; }

    /// <summary>Optional signing reason.</summary>
    public string Reason { get; init; } = "";

    /// <summary>Optional signing location.</summary>
    public string Location { get; init; } = "";

    /// <summary>Optional visual field appearance.</summary>
    public SignatureAppearance? Appearance { get; init; }
}
