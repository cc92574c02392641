/*
 * Opens and creates password-based PDF encryption. Open reads an /Encrypt dictionary, derives a
 * file key from the given password and returns a handler, or null when no password check succeeds.
 * For revision 5 and up, the key is unwrapped from UE or OE with AES after a salted hash check.
 * Below that, the key is MD5-derived and checked against U with RC4, and an owner password is
 * first turned back into the user password through O. CreateAes256 and CreateRc4 build a handler
 * together with a dictionary that Open can read back. Strings and streams are then encrypted or
 * decrypted with per-object keys, using the cipher chosen for each kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObreVia.Engine.Objects;

/// <summary>
/// Standard password-based security handler for V1–V5/R2–6: RC4 40–128, AESV2 and AESV3-256.
/// Accepts the user password or the owner password (from which the user password is recovered),
/// and decrypts and encrypts strings and streams with per-object or file keys.
/// </summary>
public sealed class StandardSecurity
{
    /// <summary>
    /// Thirty-two fixed bytes. Pad uses them to fill a short password up to 32 bytes, and the U
    /// check and U creation for revision 3 and up feed them into MD5.
    /// </summary>
    private static readonly byte[] Padding =
[
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    ];

    /// <summary>
    /// None passes data through unchanged. Rc4 and Aes128 use a key derived per object, and Aes256
    /// uses the file key directly.
    /// </summary>
    private enum Cipher { None, Rc4, Aes128, Aes256 }

    /// <summary>
    /// File key shared by every object key: 5 to 16 bytes for revisions 2 to 4, and 32 bytes for
    /// revision 5 and up.
    /// </summary>
    private readonly byte[] _key;
    /// <summary>
    /// Strings and streams can get different ciphers, because StrF and StmF may name different
    /// crypt filters.
    /// </summary>
    private readonly Cipher _strings, _streams;

    public int Revision { get; }

    /// <summary>Indirect reference to the <c>/Encrypt</c> dictionary. Set by the opener only.</summary>
    public PdfReference? DictionaryReference { get; set; }

    private StandardSecurity(byte[] key, Cipher strings, Cipher streams, int revision)
    {
        _key = key;
        _strings = strings;
        _streams = streams;
        Revision = revision;
    }

    public static StandardSecurity? Open(PdfDictionary encrypt, byte[] firstId, string password, Func<PdfObject, PdfObject> resolve)
    {
        if (resolve(encrypt["Filter"]) is not PdfName { Value: "Standard" })
            throw new PdfException(PdfError.UnsupportedSecurity);
        // A missing V reads as 0, and a missing R reads as revision 2.
        var v = resolve(encrypt["V"]) is PdfNumber vv ? vv.Int : 0;
        var r = resolve(encrypt["R"]) is PdfNumber rv ? rv.Int : 2;
        var o = resolve(encrypt["O"]) is PdfString os ? os.Bytes : [];
        var u = resolve(encrypt["U"]) is PdfString us ? us.Bytes : [];
        // P is read as a long and narrowed, so an unsigned value such as 4294967292 becomes -4,
        // the same bits as 0xFFFFFFFC.
        var p = (int)(resolve(encrypt["P"]) is PdfNumber pv ? pv.Long : -1);
        // Metadata counts as encrypted unless EncryptMetadata is explicitly the boolean false.
        var encryptMetadata = resolve(encrypt["EncryptMetadata"]) is not PdfBoolean { Value: false };
        if (password == null) password = "";

        // crypt filters (V≥4)
        Cipher strm = Cipher.Rc4, strs = Cipher.Rc4;
        if (v >= 4)
        {
            // Crypt filters are only read for V 4 and up; below that, strings and streams both
            // stay RC4.
            strs = CryptFilter(encrypt, (resolve(encrypt["StrF"]) as PdfName)?.Value, resolve);
            strm = CryptFilter(encrypt, (resolve(encrypt["StmF"]) as PdfName)?.Value, resolve);
        }

        if (r >= 5)
        {
            var pw = Encoding.UTF8.GetBytes(password);
            // Revision 5 and up hash at most 127 bytes of the UTF-8 password.
            if (pw.Length > 127) pw = pw[..127];
            var ue = resolve(encrypt["UE"]) is PdfString ues ? ues.Bytes : [];
            var oe = resolve(encrypt["OE"]) is PdfString oes ? oes.Bytes : [];
            // U and O must each hold a 32-byte hash plus two 8-byte salts, so a value shorter than
            // 48 bytes means no key can be found.
            if (u.Length < 48 || o.Length < 48) return null;
            var uValidation = u[..48];
            byte[]? key = null;
            // The owner password is tried first, hashing with O's validation salt and all 48 bytes
            // of U as user data. On a match, the key comes from OE decrypted under the hash with
            // O's key salt. Otherwise the user password is tried the same way against U and UE,
            // without user data.
            if (Hash(r, pw, o[32..40], uValidation).AsSpan(0, 32).SequenceEqual(o.AsSpan(0, 32)))
                key = AesNoPadding(Hash(r, pw, o[40..48], uValidation), oe, decrypt: true);
            else if (Hash(r, pw, u[32..40], []).AsSpan(0, 32).SequenceEqual(u.AsSpan(0, 32)))
                key = AesNoPadding(Hash(r, pw, u[40..48], []), ue, decrypt: true);
            return key is null ? null : new StandardSecurity(key, strs, strm, r);
        }

        // /Length is in bits and the key is in bytes, limited to 5..16; for example, 128 gives 16
        // and a missing value gives 40/8 = 5, or 128/8 = 16 for V4. V1 always uses 5.
        var length = v == 1 ? 5 : Math.Clamp((resolve(encrypt["Length"]) is PdfNumber ln ? ln.Int : v >= 4 ? 128 : 40) / 8, 5, 16);
        // Revisions 2 to 4 take the password as Latin-1 bytes, one byte per character.
        var passwordBytes = Encoding.Latin1.GetBytes(password);
        var fileKey = FileKey(passwordBytes, o, p, firstId, r, length, encryptMetadata);
        if (UserPasswordMatches(fileKey, u, firstId, r))
            return new StandardSecurity(fileKey, strs, strm, r);

        // Owner password: recover the user password from /O and open as the user.
        var oKey = OwnerKey(passwordBytes, r, length);
        // For revision 2, O is a single RC4 encryption under the owner key. For revision 3 and up,
        // it is 20 RC4 passes. RC4 is its own inverse, so undoing them runs the XOR values from 19
        // down to 0, the reverse of CreateRc4's order.
        var recovered = o;
        if (r == 2)
        {
            recovered = Rc4(oKey, o);
        }
        else
        {
            for (var i = 19; i >= 0; i--)
                recovered = Rc4(Enumerable.Select(oKey, b => (byte)(b ^ i)).ToArray(), recovered);
        }
        // The recovered bytes stand in for the user password, and the file key is derived again
        // and checked against U.
        var asUser = FileKey(recovered, o, p, firstId, r, length, encryptMetadata, padded: true);
        if (UserPasswordMatches(asUser, u, firstId, r))
            return new StandardSecurity(asUser, strs, strm, r);
        return null;
    }

    /// <summary>
    /// No filter name falls back to RC4, and Identity means no encryption. A missing CF entry or an
    /// unknown CFM also falls back to RC4.
    /// </summary>
    private static Cipher CryptFilter(PdfDictionary encrypt, string? name, Func<PdfObject, PdfObject> resolve)
    {
        if (name is null or "Identity") return name is null ? Cipher.Rc4 : Cipher.None;
        var cf = resolve(encrypt["CF"]) as PdfDictionary;
        var f = resolve(cf?[name]) as PdfDictionary;
        return (resolve(f?["CFM"]) as PdfName)?.Value switch
        {
            "AESV2" => Cipher.Aes128,
            "AESV3" => Cipher.Aes256,
            "None" => Cipher.None,
            _ => Cipher.Rc4,
        };
    }

    /// <summary>Algorithm 2.A.</summary>
    private static byte[] FileKey(byte[] password, byte[] o, int p, byte[] id, int r, int length, bool encryptMetadata,
        bool padded = false)
    {
        // Input is the password cut or padded to 32 bytes, O's first 32 bytes, the four
        // BitConverter bytes of P, and the file ID.
        var input = new List<byte>((padded && password.Length >= 32 ? password[..32] : Pad(password)).ToArray());
        input.AddRange(o.Length >= 32 ? o[..32] : o);
        input.AddRange(BitConverter.GetBytes(p));
        input.AddRange(id);
        // For revision 4 and up, metadata left unencrypted changes the key by adding four 0xFF
        // bytes.
        if (r >= 4 && !encryptMetadata)
            input.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
        var key = MD5.HashData(input.ToArray());
        // For revision 3 and up, MD5 runs 50 more times over only the first length bytes. For
        // example, with length 5 each round hashes 5 bytes of the previous 16-byte digest.
        if (r >= 3)
            for (var i = 0; i < 50; i++) key = MD5.HashData(key.AsSpan(0, length));
        return key[..length];
    }

    /// <summary>RC4 key derived from the owner password (R2–4).</summary>
    private static byte[] OwnerKey(byte[] password, int r, int length)
    {
        // Owner key: MD5 of the padded owner password, plus 50 more MD5 rounds from revision 3,
        // cut to the file key length.
        var key = MD5.HashData(Pad(password));
        if (r >= 3)
            for (var i = 0; i < 50; i++) key = MD5.HashData(key);
        return key[..length];
    }

    /// <summary>Algorithm 6: validates the computed key against /U (R2–4).</summary>
    private static bool UserPasswordMatches(byte[] key, byte[] u, byte[] id, int r)
    {
        // For revision 2, U is RC4 of the padding bytes under the key. A U shorter than 32 bytes
        // never matches, because the compared spans then differ in length.
        if (r == 2)
            return Rc4(key, Padding).AsSpan().SequenceEqual(u.AsSpan(0, Math.Min(32, u.Length)));
        var input = new List<byte>(Padding);
        input.AddRange(id);
        // For revision 3 and up, MD5 of the padding plus ID goes through 20 RC4 passes with the
        // key XORed with 0 to 19. Only the first 16 bytes of U are compared, since CreateRc4 fills
        // the rest with zeros.
        var computed = Rc4(key, MD5.HashData([.. input]));
        for (int i = 1; i <= 19; i++)
            computed = Rc4(Enumerable.Select(key, b => (byte)(b ^ i)).ToArray(), computed);
        return u.Length >= 16 && computed.AsSpan(0, 16).SequenceEqual(u.AsSpan(0, 16));
    }

    private static byte[] Pad(byte[] password)
    {
        // Longer passwords are cut to 32 bytes. A 5-byte password gets the first 27 padding bytes
        // appended.
        if (password.Length >= 32) return password[..32];
        var pad = new List<byte>(password);
        pad.AddRange(Padding[..(32 - password.Length)]);
        return pad.ToArray();
    }

    /// <summary>Algorithm 2.B (R5 is SHA-256; R6 adds the AES/SHA-2 mixing rounds).</summary>
    private static byte[] Hash(int r, byte[] password, byte[] salt, byte[] userData)
    {
        var input = password.Concat(salt).Concat(userData).ToArray();
        var k = SHA256.HashData(input);
        // Revision 5 stops at one SHA-256. Revision 6 continues with the mixing rounds below.
        if (r == 5) return k;
        for (var i = 0; ; i++)
        {
            var k1 = new List<byte>();
            // The block is repeated 64 times, which keeps its length a multiple of 16, as the
            // no-padding CBC encryption below requires.
            for (var j = 0; j < 64; j++) { k1.AddRange(password); k1.AddRange(k); k1.AddRange(userData); }
            using var aes = Aes.Create();
            aes.Key = k[..16];
            var e = aes.EncryptCbc(k1.ToArray(), k[16..32], PaddingMode.None);
            // The first 16 ciphertext bytes, summed mod 3, choose SHA-256, SHA-384 or SHA-512, so
            // k can grow to 48 or 64 bytes. Only its first 16 bytes are the AES key, and bytes 16
            // to 32 are the IV.
            var sum = 0; for (var j = 0; j < 16; j++) sum += e[j];
            k = (sum % 3) switch { 0 => SHA256.HashData(e), 1 => SHA384.HashData(e), _ => SHA512.HashData(e) };
            // At least 64 rounds run, and after that the loop stops once the last ciphertext byte
            // is at most the round count minus 32. At round 64, that needs a last byte of 32 or
            // less.
            if (i + 1 >= 64 && e[^1] <= i + 1 - 32) break;
        }
        return k[..32];
    }

    private static byte[] AesNoPadding(byte[] key, byte[] data, bool decrypt)
    {
        using var aes = Aes.Create();
        // Uses a zero IV and only the first 32 key bytes. The data length must be a multiple of
        // 16, and UE and OE here are 32 bytes.
        aes.Key = key[..32];
        var iv = new byte[16];
        return decrypt ? aes.DecryptCbc(data, iv, PaddingMode.None) : aes.EncryptCbc(data, iv, PaddingMode.None);
    }

    public static byte[] Rc4(byte[] key, byte[] data)
    {
        var s = new byte[256];
        for (var i = 0; i < 256; i++) s[i] = (byte)i;
        // Key scheduling cycles through the key bytes. The output pass below XORs the keystream
        // into the data, so the same call both encrypts and decrypts.
        for (int i = 0, j = 0; i < 256; i++) { j = (j + s[i] + key[i % key.Length]) & 0xFF; (s[i], s[j]) = (s[j], s[i]); }
        var o = new byte[data.Length];
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 0xFF; j = (j + s[i]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
            o[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
        }
        return o;
    }

    private byte[] ObjectKey(int number, int generation, Cipher cipher)
    {
        // AES-256 uses the file key for every object, with no per-object mixing.
        if (cipher == Cipher.Aes256) return _key;
        // The key is followed by the low three bytes of the object number and the low two of the
        // generation. For example, object 300 adds 0x2C, 0x01 and 0x00.
        var input = new List<byte>(_key)
        {
            (byte)number, (byte)(number >> 8), (byte)(number >> 16), (byte)generation, (byte)(generation >> 8),
        };
        // AES-128 appends the four salt bytes before hashing, so its object keys differ from RC4's
        // for the same object.
        if (cipher == Cipher.Aes128) input.AddRange("sAlT"u8.ToArray());
        // The object key is the file key length plus 5 bytes, capped at 16. A 5-byte key gives 10
        // bytes, and a 16-byte key gives 16.
        return MD5.HashData(input.ToArray())[..Math.Min(_key.Length + 5, 16)];
    }

    /// <summary>
    /// Native R6 AES-256 security handler - the inverse of <see cref="Hash"/> /
    /// the R5/R6 branch of <see cref="Open"/>: a random 32-byte file key, the salted
    /// U/O validation hashes, UE/OE by AES-256-NoPadding and
    /// Perms = AES-256-ECB(P|0xFFFFFFFF|"Tadb"|random).
    /// </summary>
    internal static (StandardSecurity Handler, PdfDictionary Encrypt) CreateAes256(string userPassword, string ownerPassword,
        int permissions = unchecked((int)0xFFFFFFFC))
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var u = Encoding.UTF8.GetBytes(userPassword);
        var o = Encoding.UTF8.GetBytes(ownerPassword);
        // Each 16-byte salt is split in two: the first 8 bytes salt the validation hash and the
        // last 8 salt the key-wrapping hash. This matches the slices Open reads at 32 to 40 and 40
        // to 48.
        var userSalt = RandomNumberGenerator.GetBytes(16);
        var ownerSalt = RandomNumberGenerator.GetBytes(16);
        var userValidation = Hash(6, u, userSalt[..8], []);
        // U is a 32-byte hash followed by 16 salt bytes, 48 bytes in all. The owner hashes take
        // all of U as user data, as Open expects.
        byte[] userHash = [.. userValidation, .. userSalt];
        var userKeySalt = userSalt[8..];
        var ownerUserData = userHash;
        var ownerValidation = Hash(6, o, ownerSalt[..8], ownerUserData);
        byte[] ownerHash = [.. ownerValidation, .. ownerSalt];
        var ownerKeySalt = ownerSalt[8..];
        // The random file key is wrapped twice, once under each password's key hash, so Open can
        // unwrap it from either UE or OE.
        var ue = AesNoPadding(Hash(6, u, userKeySalt, []), key, false);
        var oe = AesNoPadding(Hash(6, o, ownerKeySalt, ownerUserData), key, false);
        var cf = new PdfDictionary
        {
            ["CFM"] = new PdfName("AESV3"),
            ["AuthEvent"] = new PdfName("DocOpen"),
            ["Length"] = new PdfNumber(32),
        };
        var encrypt = new PdfDictionary
        {
            ["Filter"] = new PdfName("Standard"),
            ["V"] = new PdfNumber(5),
            ["R"] = new PdfNumber(6),
            ["Length"] = new PdfNumber(256),
            ["CF"] = new PdfDictionary { ["StdCF"] = cf },
            ["StmF"] = new PdfName("StdCF"),
            ["StrF"] = new PdfName("StdCF"),
            ["O"] = new PdfString(ownerHash, hex: true),
            ["U"] = new PdfString(userHash, hex: true),
            ["OE"] = new PdfString(oe, hex: true),
            ["UE"] = new PdfString(ue, hex: true),
            ["P"] = new PdfNumber(permissions),
            ["Perms"] = new PdfString(Perms(key, permissions), hex: true),
        };
        // The same AES-256 cipher covers both strings and streams, matching the single StdCF
        // filter named in StmF and StrF.
        return (new StandardSecurity(key, Cipher.Aes256, Cipher.Aes256, 6), encrypt);
    }

    /// <summary>Algorithm 3.10: Perms — AES-256-ECB of P | 0xFFFFFFFF | "Tadb" | 4 random bytes.</summary>
    private static byte[] Perms(byte[] key, int permissions)
    {
        var block = new List<byte>();
        // Builds a 16-byte block, exactly one AES block, so ECB with no padding gives 16 bytes
        // encrypted under the file key.
        block.AddRange(BitConverter.GetBytes(permissions));
        block.AddRange([0xFF, 0xFF, 0xFF, 0xFF]);
        block.AddRange([0x54, 0x61, 0x64, 0x62]);
        block.AddRange(RandomNumberGenerator.GetBytes(4));
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(block.ToArray(), PaddingMode.None);
    }

    /// <summary>
    /// Native RC4-128 (R3) handler and its /Encrypt dictionary, with O and U computed
    /// from the passwords and the given file ID.
    /// </summary>
    internal static (StandardSecurity Handler, PdfDictionary Encrypt) CreateRc4(string userPassword, string ownerPassword, byte[] id, int permissions = unchecked((int)0xFFFFFFFC))
    {
        var oKey = OwnerKey(Encoding.Latin1.GetBytes(ownerPassword), 3, 16);
        // O is the padded user password encrypted with the owner key, then 19 more RC4 passes with
        // the key XORed with 1 to 19. Open undoes these passes in reverse order.
        var o = Rc4(oKey, Pad(Encoding.Latin1.GetBytes(userPassword)));
        for (var i = 1; i <= 19; i++) o = Rc4(Enumerable.Select(oKey, b => (byte)(b ^ i)).ToArray(), o);
        // The file key is 16 bytes at revision 3, with metadata encrypted. Open derives the same
        // length from V 2 and a Length of 128.
        var key = FileKey(Encoding.Latin1.GetBytes(userPassword), o, permissions, id, 3, 16, true);
        // U per R3: the RC4 chain over MD5(padding | ID), padded to 32 bytes.
        var hash = MD5.HashData([.. Padding, .. id]);
        var u = Rc4(key, hash);
        for (var i = 1; i <= 19; i++) u = Rc4(Enumerable.Select(key, b => (byte)(b ^ i)).ToArray(), u);
        // The 16-byte result is extended with 16 zero bytes to make a 32-byte U. Only its first 16
        // bytes are checked.
        u = [.. u, .. new byte[16]];
        var encrypt = new PdfDictionary
        {
            ["Filter"] = new PdfName("Standard"),
            ["V"] = new PdfNumber(2),
            ["R"] = new PdfNumber(3),
            ["Length"] = new PdfNumber(128),
            ["O"] = new PdfString(o, hex: true),
            ["U"] = new PdfString(u, hex: true),
            ["P"] = new PdfNumber(permissions),
        };
        return (new StandardSecurity(key, Cipher.Rc4, Cipher.Rc4, 3), encrypt);
    }

    /// <summary>
    /// Strings and streams decrypt alike but use their own cipher, taken from StrF and StmF.
    /// </summary>
    public byte[] DecryptString(byte[] data, int number, int generation) => Decrypt(data, number, generation, _strings);
    public byte[] DecryptStream(byte[] data, int number, int generation) => Decrypt(data, number, generation, _streams);

    /// <summary>
    /// Per-object string/stream encryption for writing: RC4 with the object key, or for the
    /// AES handlers AES-CBC with PKCS#7 padding and a random 16-byte IV prepended (the
    /// inverse of <see cref="Decrypt"/>, which takes the first block as IV).
    /// </summary>
    public byte[] EncryptString(byte[] data, int number, int generation) => Encrypt(data, number, generation, _strings);
    public byte[] EncryptStream(byte[] data, int number, int generation) => Encrypt(data, number, generation, _streams);

    private byte[] Encrypt(byte[] data, int number, int generation, Cipher cipher)
    {
        switch (cipher)
        {
            case Cipher.None: return data;
            case Cipher.Rc4: return Rc4(ObjectKey(number, generation, cipher), data);
            default:
                using (var aes = Aes.Create())
                {
                    aes.Key = ObjectKey(number, generation, cipher);
                    var iv = RandomNumberGenerator.GetBytes(16);
                    var output = aes.EncryptCbc(data, iv, PaddingMode.PKCS7);
                    // The random IV is prepended to the ciphertext, so the output is 16 bytes plus
                    // the data padded to whole blocks.
                    return [.. iv, .. output];
                }
        }
    }

    private byte[] Decrypt(byte[] data, int number, int generation, Cipher cipher)
    {
        switch (cipher)
        {
            case Cipher.None: return data;
            case Cipher.Rc4: return Rc4(ObjectKey(number, generation, cipher), data);
            default:
                // AES data shorter than one IV block yields an empty result.
                if (data.Length < 16) return [];
                using (var aes = Aes.Create())
                {
                    aes.Key = ObjectKey(number, generation, cipher);
                    // If PKCS#7 padding removal fails, decryption is retried without removing
                    // padding, over the whole blocks after the IV. For example, 16 plus 37 bytes
                    // gives 32 decrypted bytes.
                    try { return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16), PaddingMode.PKCS7); }
                    catch (CryptographicException) { return aes.DecryptCbc(data.AsSpan(16, (data.Length - 16) / 16 * 16), data.AsSpan(0, 16), PaddingMode.None); }
                }
        }
    }
}
