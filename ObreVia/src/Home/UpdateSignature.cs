using System.Security.Cryptography;

namespace ObreVia.Home;

/// <summary>
/// Checks that a downloaded package is the one released. Each package is signed with the release
/// key: ECDSA on the NIST P-256 curve over the SHA-256 of the whole file, the signature DER-encoded
/// (as <c>openssl dgst -sha256 -sign key.pem</c> writes it) and put base64-encoded in the manifest.
/// </summary>
public static class UpdateSignature
{
    /// <summary>The public half of the release key, as a DER SubjectPublicKeyInfo. (The private half
    /// belongs to the update server; here that is the stand-in in stubs/ServicesStandIn.)</summary>
    public static byte[] PublicKey { get; } = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEsS/jE67jS0FC/fwHTYKPTae/VfUcFBIPDAPA8wqDKbe8Psd5fJCVknXv1YtJMr4YoB0EAdycMWDYwdLJ9EQaaA==");

    /// <summary>Whether <paramref name="data"/> carries the package's signature under
    /// <paramref name="key"/>. No key, no signature or a key that cannot be read all refuse.</summary>
    public static bool Verify(byte[] data, UpdatePackage package, byte[]? key)
    {
        if (key is not { Length: > 0 } || package.Signature is not { Length: > 0 }) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            return ecdsa.VerifyData(data, package.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
