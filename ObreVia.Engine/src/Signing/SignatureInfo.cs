using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ObreVia.Engine.Signing;

/// <summary>
/// Everything one <c>/Type /Sig</c> in the file records about itself plus the verification result.
/// </summary>
public sealed record SignatureInfo
{
    public required int Index { get; init; }
    public required string SignerName { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>
    /// Null when the signature records no date.
    /// </summary>
    public DateTimeOffset? Date { get; init; }
    public DateTimeOffset? Timestamp { get; init; }
    /// <summary>
    /// Defaults to false when not set, including when Timestamp is null.
    /// </summary>
    public bool TimestampMatches { get; init; }
    public IReadOnlyList<X509Certificate2> TimestampCertificates { get; init; } = System.Array.Empty<X509Certificate2>();
    /// <summary>
    /// Required because its first member, Intact, is also the enum default; forcing callers to set
    /// it keeps an unchecked signature from reading as intact.
    /// </summary>
    public required IntegrityState Integrity { get; init; }
    public ChangeState ChangesAfterSigning { get; init; }
    /// <summary>
    /// Null means the signature is not a certifying one; the enum values start at 1, so a default 0
    /// is never a valid level.
    /// </summary>
    public CertificationLevel? Certification { get; init; }
    /// <summary>
    /// Derived, not stored: true only when ChangesAfterSigning is None, so ValidationAdded and
    /// Unknown both count as not covering the whole document.
    /// </summary>
    public bool CoversWholeDocument => ChangesAfterSigning == ChangeState.None;
    public X509Certificate2? SignerCertificate { get; init; }   // the certificate that signed the SignedData CMS
    public IReadOnlyList<X509Certificate2> Certificates { get; init; } = System.Array.Empty<X509Certificate2>();
    public string SubFilter { get; init; } = "";                           // for display/diagnostics

    /// <summary>The certification level of a certifying signature.</summary>
    public enum CertificationLevel
    {
        /// <summary>No changes are allowed.</summary>
        NoChangesAllowed = 1,
        /// <summary>Form filling and signing are permitted, but nothing else.</summary>
        FormFillingAndSigning = 2,
        /// <summary>Form filling and commenting are permitted, nothing else.</summary>
        Comments = 3,
    }

    /// <summary>What changed between signing and now, after the grades of <see cref="Revisions"/>.</summary>
    public enum ChangeState
    {
        /// <summary>
        /// Also the default value, so a record built without setting ChangesAfterSigning reports no
        /// changes and CoversWholeDocument is true.
        /// </summary>
        None,
        /// <summary>An update follows the signed bytes, but it changes only validation data, a
        /// timestamp that shows nothing, the metadata or the document information, or nothing at all.</summary>
        ValidationAdded,
        /// <summary>Form fields were filled in, or signature fields added (signing counts as filling).</summary>
        FormFilled,
        /// <summary>Annotations were added, changed or removed.</summary>
        AnnotationsAdded,
        /// <summary>Changes are there and they're outside what's permitted.</summary>
        Other,
        /// <summary>The changes go beyond what the certification permits, so it no longer holds.</summary>
        Invalidated,
        /// <summary>The document was modified after signing; whether the changes are permitted couldn't
        /// be determined.</summary>
        Unknown,
    }

    /// <summary>The state of the cryptographic signature.</summary>
    public enum IntegrityState
    {
        /// <summary>The covered bytes of the file verify against the signature.</summary>
        Intact,
        /// <summary>The signature doesn't verify — the file was changed after signing in a way this
        /// signature doesn't cover, or the signature is malformed.</summary>
        Broken,
        /// <summary>No determination could be made.</summary>
        Unknown,
    }
}
