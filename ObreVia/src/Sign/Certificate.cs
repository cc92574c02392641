using System.Security.Cryptography.X509Certificates;
using ObreVia.Resources;
namespace ObreVia.Sign;
/// <summary>
/// Certyfikat, którym można podpisać, wraz z informacją, skąd pochodzi (karta kryptograficzna, plik, magazyn programu albo własny certyfikat użytkownika).
/// Opcjonalnie przechowuje dołączone certyfikaty pośrednie, z których budowany jest łańcuch osadzany w podpisie.
/// </summary>
public sealed class SigningIdentity
{
    readonly IReadOnlyList<X509Certificate2> _included;
    /// <param name="certificate">Certyfikat, którym składany jest podpis.</param>
    /// <param name="source">Skąd pochodzi (patrz <see cref="Source"/>).</param>
    /// <param name="included">Pozostałe certyfikaty, z których budowany jest łańcuch.</param>
    /// <param name="key">Klucz prywatny, gdy jest w rękach programu.</param>
    public SigningIdentity(X509Certificate2 certificate,
        Source source,
        IReadOnlyList<X509Certificate2>? included = null,
        System.Security.Cryptography.AsymmetricAlgorithm? key = null)
    {        Certificate = certificate;
        Origin = source;
        Info = CertificateInfo.Of(certificate);
        _included = included ?? [];
    Key = key;
    }
    public X509Certificate2 Certificate {get;}
    public Source Origin {get;}
    public CertificateInfo Info {get;}
    /// <summary>
    /// Identyfikator
    /// </summary>
    public string Id => Info.Fingerprint;
    /// <summary>
    /// Nazwa właściciela
    /// </summary>
    public string Name => Info.Name.Length > 0 ? Info.Name : Strings.Certificate_Unnamed;
    /// <summary>
    /// The cryptographic key, when the key is held by this program, or <c>null</c> when signing goes through another interface.
    /// </summary>
    public System.Security.Cryptography.AsymmetricAlgorithm? Key {get;}


public string OriginText => Origin switch
{
    Source.SmartCard => Strings.Certificate_SmartCard,
    Source.File => Strings.Certificate_File,
    Source.Own => Strings.Certificate_Own,
    _ => Strings.Linux_CertificateImported   // the store and anything else: the neutral “imported”
};
/// <summary>
/// The certificates we embed into a signature: the intermediates that link the signer to the root — self-signed ones, the root among them, are left out.
/// </summary>
public IReadOnlyList<X509Certificate2> Chain()
{
    // Self-signed certificates, the root among them, are dropped before anything else, so an Own
    // identity, which returns here, never embeds its own self-signed certificate.
    var chain = _included
        .Where(c => !CertificateInfo.IssuedByItself(c))
        .ToList();
    if (Origin == Source.Own)
        return chain;
    // Revocation is not checked and nothing is downloaded, so the chain is built only from the
    // system store and the included certificates; Build's result is ignored, and a chain that
    // stops short still yields the elements it reached.
    using var built = new X509Chain();
    built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
    built.ChainPolicy.DisableCertificateDownloads = true;
    foreach (var c in _included) built.ChainPolicy.ExtraStore.Add(c);
    built.Build(Certificate);
    // Element 0 is the signing certificate itself, which the signature already carries, so only
    // the elements above it are kept.
    var path = built.ChainElements.Cast<X509ChainElement>()
        .Skip(1)
        .Select(e => e.Certificate)
        .Where(c => !CertificateInfo.IssuedByItself(c))
        .ToList();
    // A token's other certificates belong to other keys: only those the chain reached are kept.
    if (Origin == Source.SmartCard)
        return path;
    // included certificates the built chain did not reach are added at the end
    foreach (var c in chain)
        if (!path.Any(p => p.RawData.AsSpan().SequenceEqual(c.RawData)))
            path.Add(c);
    return path;
}

    public enum Source
        {
            /// <summary>
            /// Certyfikat zaimportowany do magazynu programu
            /// </summary>
            Store, SmartCard, File, Own
    }   
}
// ---------------------------------------------------------------------
public static class CertificateStore
{
/// <summary>
/// Tożsamości, którymi można podpisywać dokumenty: certyfikaty zaimportowane do magazynu programu oraz tokeny PKCS#11 — ważne, przeznaczone do podpisu, posortowane po nazwie.
/// </summary>
public static System.Collections.Generic.List<SigningIdentity> StoreIdentities() {
    var result = new List<SigningIdentity>();
    var seen   = new HashSet<string>();
    // Store certificates come before PKCS#11 tokens, so when both carry the same fingerprint the
    // store copy is the one kept.
    foreach (var identity in ImportedCertificates.Load().Concat(Pkcs11Tokens.Identities())) {
        // seen.Add runs last, so a certificate rejected as expired or unfit for signing does not
        // claim its fingerprint.
        if (!(identity.Info.IsForSigningDocuments && identity.Info.IsValidNow && seen.Add(identity.Id))) continue;
        result.Add(identity);
    }
    // Sorting is by display name, case-insensitive in the current culture, so the order can differ
    // between user languages.
    return result.OrderBy(identity => identity.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
}

    /// <summary>
    /// macOS does not get EphemeralKeySet; everywhere else the keys stay in memory, and Exportable
    /// lets a loaded collection be exported again, as Import does.
    /// </summary>
    internal static X509KeyStorageFlags KeyFlags =>
        OperatingSystem.IsMacOS()
            ? X509KeyStorageFlags.Exportable
            : X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet;
/// <summary>
/// Otwiera plik p12 i tworzy obiekt <see cref="SigningIdentity"/> z wskazanego pliku.
/// </summary>
/// <param name="path">Ścieżka do certyfikatu</param>
/// <param name="password">Hasło do pliku</param>
/// <returns>Tożsamość wraz z pozostałymi certyfikatami z pliku</returns>
/// <exception cref="System.IO.InvalidDataException">Gdy w pliku nie ma certyfikatu z kluczem prywatnym.</exception>
/// <exception cref="System.Security.Cryptography.CryptographicException">Dla nieprawidłowych plików lub innych błędów odczytu</exception>
public static SigningIdentity Open(string path, string password)
    {
        var collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password, KeyFlags);
        // When several certificates in the file have keys, only the first is used to sign; the
        // others, keys included, become chain candidates.
        var withKey = collection.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new System.IO.InvalidDataException(Strings.Certificate_NoKey);

var others = new List<X509Certificate2>();
// Reference comparison picks out exactly the signing instance, so a second copy of the same
// certificate elsewhere in the file stays in the list.
others.AddRange(collection.Where(c => !ReferenceEquals(c, withKey)));
return new SigningIdentity(withKey, SigningIdentity.Source.File, others);
    }
}


/// <summary>
/// The user's own certificate: one the program generates for him — to test, to sign for himself, or as a start when the user has nothing of his own.
/// It lives in our files, the private key too.
/// </summary>
public static class OwnCertificate
{
    internal static string? FileForTests { get; set; }

    // Our certificate and its key, in our files, protected with Foundation.PrivateData.
    private static string FilePath => FileForTests
        ?? System.IO.Path.Combine(Foundation.AppInfo.DataFolder, "certificate.dat");

    /// <summary>Our certificate, when the user has one of his own.</summary>
    public static SigningIdentity? Load()
    {
        try
        {
            // A missing file reads as null and means the user has no certificate of his own; this
            // is not an error.
            var raw = Foundation.PrivateData.Read(FilePath);
            if (raw is null) return null;

            var stored = System.Text.Json.JsonSerializer.Deserialize<Stored>(raw);
            if (stored is null) return null;

            var certificate = X509CertificateLoader.LoadPkcs12(stored.Pkcs12, stored.Password, CertificateStore.KeyFlags);
            // A certificate without its private key is useless for signing and is treated the same
            // as no certificate.
            return certificate.HasPrivateKey ? new SigningIdentity(certificate, SigningIdentity.Source.Own) : null;
        }
        catch
        {
            // Any failure, whether decryption, JSON or PKCS#12, ends as null, so a damaged file
            // looks like no certificate rather than an error.
            return null;                          // unreadable — treated as no certificate
        }
    }
public static void Delete()
{
    // Only IOException is swallowed; a permission error still reaches the caller.
    try { System.IO.File.Delete(FilePath); } catch (System.IO.IOException) { }
}

    /// <summary>
    /// Stores our own certificate and its key.
    /// </summary>
    public static SigningIdentity Create (string name, string email, string organization, string department)
    {
            using var created = Engine.Signing.PdfSigner.MakeSelfSignedCertificate(name, email, organization, department, 5);      // five years
            // 16 random bytes give a 32-character hex password, which protects only the PKCS#12
            // inside the already protected file.
            var password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            var pkcs12 = created.Export(X509ContentType.Pfx, password)!;

            Foundation.PrivateData.Write(FilePath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Stored(pkcs12, password)));
    // Reading the file back proves the write can be loaded; if it cannot, the caller gets an
    // exception instead of an identity that would vanish on the next start.
    return Load() ?? throw new System.Security.Cryptography.CryptographicException(Strings.Certificate_NotSaved);
        }
    
/// <summary>
/// Przechowywany certyfikat wraz z hasłem do niego, zapisany w prywatnym pliku danych użytkownika.
/// </summary>
/// <param name="Pkcs12">Certyfikat wraz z kluczem w formacie PKCS#12</param>
/// <param name="Password">Hasło</param>
    sealed record Stored(byte[] Pkcs12, string Password);
}


/// <summary>
/// The certificates the user imported himself (a PKCS#12 file), with their keys, in our store format.
/// They live in our files, the password protected with PrivateData.
/// </summary>
public static class ImportedCertificates
{
    internal static string? FolderForTests { get; set; }

    private static string Folder => FolderForTests
        ?? System.IO.Path.Combine(Foundation.AppInfo.DataFolder, "certificates");

    public static List<SigningIdentity> Load()
    {
        var list = new List<SigningIdentity>();
        if (!System.IO.Directory.Exists(Folder)) return list;

        foreach (var path in System.IO.Directory.EnumerateFiles(Folder, "*.dat"))
        {
            try
            {
                var raw = Foundation.PrivateData.Read(path);
                var stored = raw is null ? null
                    : System.Text.Json.JsonSerializer.Deserialize<Stored>(raw);
                if (stored is null) continue;

                // Each file keeps the whole collection, so the intermediates imported with the key
                // are restored with it.
                var collection = X509CertificateLoader.LoadPkcs12Collection(stored.Pkcs12, stored.Password, CertificateStore.KeyFlags);
                var withKey = collection.FirstOrDefault(c => c.HasPrivateKey);
            if (withKey is null) continue;
                
                var others = new List<X509Certificate2>();
     others.AddRange(collection.Where(c => !ReferenceEquals(c, withKey)));

            list.Add(new SigningIdentity(withKey, SigningIdentity.Source.Store, others));
            }
            catch { /* one bad file does not hide the rest */ }
        }
        return list;
    }

    public static void Import(string path, string password)
    {
        var collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(path, password, CertificateStore.KeyFlags);
        var withKey = collection.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new System.IO.InvalidDataException(Strings.Certificate_NoKey);
            
        // a fresh password of our own for the stored copy
    var protection = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
    // The whole collection is exported, intermediates included, under the new password, not the
    // user's.
    var pkcs12 = collection.Export(X509ContentType.Pfx, protection) ?? throw new System.Security.Cryptography.CryptographicException(Strings.Certificate_NotSaved);

    // file name from the certificate itself, so importing the same one twice replaces it
    var name = withKey.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToLowerInvariant()[..16] + ".dat";
    Foundation.PrivateData.Write(System.IO.Path.Combine(Folder, name),
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Stored(pkcs12, protection)));
        
        }

    public static void Remove(SigningIdentity identity)
    {
        // This must build the same name as Import, or the file is not found and the certificate
        // stays listed.
        var name = identity.Id[..16] + ".dat";
        // A file that is already gone is not an error.
        try { System.IO.File.Delete(System.IO.Path.Combine(Folder, name)); } catch (System.IO.IOException) { }
    }
    
    sealed record Stored(byte[] Pkcs12, string Password);
}
