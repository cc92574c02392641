/*
 * Presents a signing identity as a list row, giving its name, an icon glyph picked by the
 * identity's origin, and a line of detail text.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ObreVia.Engine;
using ObreVia.Engine.Signing;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>A certificate on offer: the identity together with a row for the list.</summary>
public sealed record CertificateRow(SigningIdentity Identity)
{
    public string Name => Identity.Name;
    /// <summary>
    /// Any origin other than smart card, file or own falls through to the last glyph.
    /// </summary>
    public string Glyph => Identity.Origin switch
    {
        SigningIdentity.Source.SmartCard => "\uF840",   // smart card
        SigningIdentity.Source.File => "\uF379",        // package
        SigningIdentity.Source.Own => "\uF5BE",         // fingerprint
        _ => "\uF27F",                                  // hard drive
    };
    /// <summary>
    /// The expiry date uses the current culture's short date pattern, and issued certificates also
    /// name their issuer.
    /// </summary>
    public string Detail => Identity.Info.IsSelfSigned
        ? string.Format(Strings.CertificateSign_RowSelfSigned,
            Identity.OriginText, Identity.Info.ValidUntil.ToString("d"))
        : string.Format(Strings.CertificateSign_RowIssued,
            Identity.Info.Issuer, Identity.Info.ValidUntil.ToString("d"), Identity.OriginText);
}
