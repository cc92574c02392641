using System.Security.Cryptography.X509Certificates;
using ObreVia.Engine.Signing;
using ObreVia.Resources;

namespace ObreVia.Sign;

/// <summary>
/// What to make of a signature beyond “the mathematics agrees”: whether the signer's certificate chains to an authority this machine trusts,
/// and whether the timestamp comes from a trusted timestamping authority.
/// A self-signed certificate is reported as such and is not trusted.
/// </summary>
public sealed record SignatureTrust(bool SignerIsTrusted, string Why, bool TimestampIsTrusted)
{

    /// <summary>
    /// The timestamp counts only when it matches the signature and its authority is trusted; then the signer is checked at the timestamp's time, otherwise at the present.
    /// </summary>
    public static SignatureTrust Evaluate(SignatureInfo signature)
    {
        // A timestamp that does not match the signature, or whose authority is not trusted, is
        // ignored completely instead of being half trusted.
        var timestampIsTrusted = signature.Timestamp is not null && signature.TimestampMatches &&
                                 TrustsTimestampAuthority(signature.TimestampCertificates);

        // With no trusted timestamp the signer is checked at the present, so a certificate that
        // has expired since signing makes the signature untrusted.
        var (signerIsTrusted, why) = EvaluateSigner(signature, timestampIsTrusted ? signature.Timestamp : null);
        return new(signerIsTrusted, why, timestampIsTrusted);
    }
    /// <summary>
    /// Builds the signer's chain against this machine's trust store, without revocation checks or downloads, and says why it fails.
    /// </summary>
    /// <param name="signature">The signature to check.</param>
    /// <param name="time">The time to check at; <c>null</c> for now.</param>
    /// <returns>Whether the signer is trusted, and the reason when not.</returns>
    public static (bool Trusted, string Why) EvaluateSigner(SignatureInfo signature, DateTimeOffset? time)
    {
        var certificate = signature.SignerCertificate;
        if (certificate is null) return (false, Strings.Trust_NoCertificate);

        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;            // the embedded intermediates are used instead
        // VerificationTime takes a local DateTime, so the offset is converted to local time.
        chain.ChainPolicy.VerificationTime = (time ?? DateTimeOffset.Now).LocalDateTime;
        // The signer's own certificate is kept out of the extra store so that only real
        // intermediates help build the chain.
        foreach (var embedded in signature.Certificates)
            if (!embedded.RawData.AsSpan().SequenceEqual(certificate.RawData))
                chain.ChainPolicy.ExtraStore.Add(embedded);

        if (chain.Build(certificate)) return (true, "");

        // A self-signed certificate that does not chain gets its own message, checked before the
        // status flags, which would otherwise report an unknown authority.
        if (CertificateInfo.IssuedByItself(certificate)) return (false, Strings.Trust_SelfSigned);

        // Statuses from every element are combined, so a fault anywhere in the chain counts.
        var flags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (all, status) => all | status.Status);
        // Expiry is reported before an unknown authority, and its wording depends on whether a
        // timestamp's time or the present was used.
        if (flags.HasFlag(X509ChainStatusFlags.NotTimeValid))
            return (false, time is null ? Strings.Trust_ExpiredNow : Strings.Trust_NotValidThen);
        if (flags.HasFlag(X509ChainStatusFlags.UntrustedRoot) || flags.HasFlag(X509ChainStatusFlags.PartialChain))
            return (false, Strings.Trust_UnknownAuthority);
        return (false, Strings.Trust_NotTrusted);
    }

    /// <summary>
    /// Whether the timestamp's signing certificate chains to a trusted root and is valid for timestamping (1.3.6.1.5.5.7.3.8).
    /// The first certificate is the timestamp's signer, the rest are intermediates.
    /// </summary>
    /// <param name="certificates">The timestamp's certificates.</param>
    /// <param name="online">Whether missing certificates may be downloaded.</param>
    /// <returns>Whether the timestamping authority is trusted.</returns>
    public static bool TrustsTimestampAuthority (IReadOnlyList<X509Certificate2> certificates, bool online = false)
    {
        if (certificates.Count == 0) return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = !online;
        // The chain must allow the timestamping usage, so a certificate good only for other uses
        // fails here.
        chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.8"));
        // The first certificate is the one being checked; the rest serve only as intermediates.
        foreach (var intermediate in certificates.Skip(1)) chain.ChainPolicy.ExtraStore.Add(intermediate);
        return chain.Build(certificates[0]);
    }
    
}
