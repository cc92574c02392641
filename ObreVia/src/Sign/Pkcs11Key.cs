using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObreVia.Sign;

/// <summary>
/// The key behind a certificate fetched off a token.
/// </summary>
/// <remarks>
/// The public half comes from the certificate; signing goes to the token.
/// </remarks>
internal static class Pkcs11Key
{
    /// <summary>
    /// Returns null for any key type other than RSA or EC, or when the certificate's public key
    /// cannot be read; callers must handle null. The returned key owns the public key object and
    /// disposes it.
    /// </summary>
    public static AsymmetricAlgorithm? For(X509Certificate2 certificate, Pkcs11Token token, byte[] id) =>
        certificate.GetKeyAlgorithm() switch
        {
            // 1.2.840.113549.1.1.1
            "1.2.840.113549.1.1.1" when certificate.GetRSAPublicKey() is { } rsa => new Pkcs11Rsa(rsa, token, id),
            // 1.2.840.10045.2.1
            "1.2.840.10045.2.1" when certificate.GetECDsaPublicKey() is { } ecdsa => new Pkcs11ECDsa(ecdsa, token, id),
            _ => null,
        };
}
