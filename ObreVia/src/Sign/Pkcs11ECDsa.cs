/*
 * Presents an ECDSA private key held on a PKCS#11 token as a .NET ECDsa. Signing goes to the token
 * with CKM_ECDSA, and P1363 turns the reply into the concatenated form. Verification and public
 * export use the public key given at construction. Private export, import and key generation
 * throw.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;

using ObreVia.Resources;

using Net.Pkcs11Interop.Common;

namespace ObreVia.Sign;

/// <summary>
/// An ECDSA key whose private half stays on a <see cref="Pkcs11Token"/>.
/// </summary>
internal sealed class Pkcs11ECDsa : ECDsa
{
    private readonly ECDsa _public;

    public Pkcs11Token Token { get; }
    public byte[] Id { get; }

    public Pkcs11ECDsa(ECDsa publicKey, Pkcs11Token token, byte[] id)
    {
        _public = publicKey;
        Token = token;
        Id = id;
        KeySizeValue = publicKey.KeySize;
        LegalKeySizesValue = [new KeySizes(KeySizeValue, KeySizeValue, 0)];
    }

    /// <summary>
    /// The field size in bytes rounds up. For example, a 521-bit key gives (521 + 7) / 8 = 66, so
    /// P1363 expects a 132-byte result.
    /// </summary>
    public override byte[] SignHash(byte[] hash)
        => P1363(Pkcs11Tokens.Sign(Token, Id, CKM.CKM_ECDSA, null, hash), (KeySize + 7) / 8);

    public override bool VerifyHash(byte[] hash, byte[] signature)
        => _public.VerifyHash(hash, signature);

    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        if (!includePrivateParameters)
            return _public.ExportParameters(false);
        throw new CryptographicException(Strings.Linux_KeyStaysOnToken);
    }

    public override ECParameters ExportExplicitParameters(bool includePrivateParameters)
    {
        if (!includePrivateParameters)
            return _public.ExportExplicitParameters(false);
        throw new CryptographicException(Strings.Linux_KeyStaysOnToken);
    }

    public override void ImportParameters(ECParameters parameters)
        => throw new NotSupportedException();

    public override void GenerateKey(ECCurve curve)
        => throw new NotSupportedException();

    /// <remarks>
    /// The result is the two integers concatenated and zero-padded to the
    /// field size. A token's CKM_ECDSA may return that form or DER, so the
    /// input takes both.
    /// </remarks>
    internal static byte[] P1363(byte[] signature, int size)
    {
        // A reply already twice the field size is taken as the concatenated form and is returned
        // unchanged. For a 256-bit key, that is 64 bytes.
        if (signature.Length == 2 * size)
            return signature;
        if (signature.Length == 0 || signature[0] != 0x30)
            return signature; // neither shape

        try
        {
            // The DER form is a SEQUENCE of two INTEGERs, r then s, and they are read in that
            // order.
            var reader = new AsnReader(signature, AsnEncodingRules.DER).ReadSequence();
            byte[] r = reader.ReadIntegerBytes().ToArray();
            byte[] s = reader.ReadIntegerBytes().ToArray();
            var p1363 = new byte[2 * size];
            Set(r, p1363.AsSpan(0, size));
            Set(s, p1363.AsSpan(size, size));
            return p1363;
        }
        catch (AsnContentException)
        {
            return signature; // neither shape
        }
    }

    /// <summary>
    /// Writes a big-endian integer right-aligned into its slot and leaves the leading bytes zero. A
    /// 31-byte r in a 32-byte slot starts at offset 1. A 33-byte r with a leading zero trims to 32
    /// bytes and fills the slot.
    /// </summary>
    internal static void Set(byte[] value, Span<byte> into)
    {
        // A leading zero only marks the integer as positive.
        var span = value.AsSpan().TrimStart((byte)0);
        if (span.Length > into.Length)
            throw new CryptographicException(Strings.Linux_TokenCannotSign);
        span.CopyTo(into[(into.Length - span.Length)..]);
    }

    /// <summary>
    /// Only the wrapped public key is disposed here; the token is not.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _public.Dispose();
        base.Dispose(disposing);
    }
}
