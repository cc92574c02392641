/*
 * Presents an RSA private key held on a PKCS#11 token as a .NET RSA. SignHash builds the token's
 * input from a precomputed hash and passes it to Pkcs11Tokens.Sign. Verification, encryption and
 * public export use the public key given at construction. Decryption, private export and import
 * throw, so the only private-key operation that reaches the token is signing.
 */
using System.Security.Cryptography;

using ObreVia.Resources;

using Net.Pkcs11Interop.Common;

namespace ObreVia.Sign;

/// <summary>
/// An RSA key whose private half stays on a <see cref="Pkcs11Token"/>.
/// </summary>
internal sealed class Pkcs11Rsa : RSA
{
    private readonly RSA _public;

    public Pkcs11Token Token { get; }
    public byte[] Id { get; }

    public Pkcs11Rsa(RSA publicKey, Pkcs11Token token, byte[] id)
    {
        _public = publicKey;
        Token = token;
        Id = id;
        // The reported key size and its single legal size are copied from the certificate's public
        // key.
        KeySizeValue = publicKey.KeySize;
        LegalKeySizesValue = [new KeySizes(KeySizeValue, KeySizeValue, 0)];
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        if (!includePrivateParameters)
            return _public.ExportParameters(false);
        throw new CryptographicException(Strings.Linux_KeyStaysOnToken);
    }

    public override void ImportParameters(RSAParameters parameters)
        => throw new NotSupportedException();

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (padding.Mode == RSASignaturePaddingMode.Pkcs1)
            // Prefix the DER DigestInfo ourselves and use CKM_RSA_PKCS:
            // the input is a precomputed digest, and CKM_SHA256_RSA_PKCS
            // would hash it again.
            return Pkcs11Tokens.Sign(
                Token,
                Id,
                CKM.CKM_RSA_PKCS,
                null,
                [.. DigestInfo(hashAlgorithm), .. hash]);

        // For PSS, the salt is as long as the hash, so SHA-256 gives a 32-byte salt. MGF1 uses the
        // same hash as the digest.
        if (padding.Mode == RSASignaturePaddingMode.Pss)
        {
            var (mechanism, mgf) = PssHash(hashAlgorithm);
            return Pkcs11Tokens.Sign(
                Token,
                Id,
                CKM.CKM_RSA_PKCS_PSS,
                new PssParameters(mechanism, mgf, (ulong)hash.Length),
                hash);
        }

        // Padding modes other than PKCS#1 and PSS reach this line and throw.
        throw new CryptographicException(Strings.Linux_TokenCannotSign);
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        => _public.VerifyHash(hash, signature, hashAlgorithm, padding);

    /// <summary>
    /// Encryption needs only the public key, so it is passed to the public key. Decryption would
    /// need the private key and throws.
    /// </summary>
    public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) => _public.Encrypt(data, padding);

    public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        => throw new CryptographicException(Strings.Linux_TokenCannotSign);

    /// <summary>
    /// Returns the bytes that SignHash places before the digest for PKCS#1 v1.5. Any hash not
    /// listed throws.
    /// </summary>
    public static byte[] DigestInfo(HashAlgorithmName hash)
    {
        if (hash == HashAlgorithmName.SHA256) return Convert.FromHexString("3031300d060960864801650304020105000420");
        if (hash == HashAlgorithmName.SHA384) return Convert.FromHexString("3041300d060960864801650304020205000430");
        if (hash == HashAlgorithmName.SHA512) return Convert.FromHexString("3051300d060960864801650304020305000440");
        if (hash == HashAlgorithmName.SHA1) return Convert.FromHexString("3021300906052b0e03021a05000414");
        throw new CryptographicException(Strings.Linux_TokenCannotSign);
    }

    /// <summary>
    /// Pairs each hash with its digest mechanism and matching MGF1 function for PSS. SHA-1 has a
    /// DigestInfo prefix but no entry here, so PSS with SHA-1 throws.
    /// </summary>
    private static (CKM, CKG) PssHash(HashAlgorithmName hash)
    {
        if (hash == HashAlgorithmName.SHA256) return (CKM.CKM_SHA256, CKG.CKG_MGF1_SHA256);
        if (hash == HashAlgorithmName.SHA384) return (CKM.CKM_SHA384, CKG.CKG_MGF1_SHA384);
        if (hash == HashAlgorithmName.SHA512) return (CKM.CKM_SHA512, CKG.CKG_MGF1_SHA512);
        throw new CryptographicException(Strings.Linux_TokenCannotSign);
    }

    /// <summary>
    /// Disposes the wrapped public key but not the token.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _public.Dispose();
        base.Dispose(disposing);
    }
}
