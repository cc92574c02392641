using System.Security.Cryptography.X509Certificates;

namespace ObreVia.Sign;

/// <summary>What the user is shown of a certificate before using it to sign.</summary>
public sealed record CertificateInfo {
   /// <summary>The signer's name, from the common name.</summary>
   public string Name { get; init; } = "";

   /// <summary>The e-mail address, when the certificate carries one.</summary>
   public string Email { get; init; } = "";

   /// <summary>The organisation the signer says they belong to.</summary>
   public string Organization { get; init; } = "";

   /// <summary>The unit or department within the organisation.</summary>
   public string Department { get; init; } = "";

   /// <summary>Who issued the certificate, rather than who it belongs to.</summary>
   public string Issuer { get; init; } = "";

   /// <summary>The first instant the certificate is valid for.</summary>
   public DateTime ValidFrom { get; init; }

   /// <summary>The instant it stops being valid, expired or not.</summary>
   public DateTime ValidUntil { get; init; }

   /// <summary>Whether the certificate issued itself, so there is no CA to check it against.</summary>
   public bool IsSelfSigned { get; init; }

   /// <summary>
   /// Whether the certificate is for signing documents, rather than something else it could be used for.
   /// </summary>
   public bool IsForSigningDocuments { get; init; }

   /// <summary>A SHA-256 fingerprint of the certificate, in lower case hexadecimal with no separators.</summary>
   public string Fingerprint { get; init; } = "";

   /// <summary>Whether the certificate's dates cover the present moment.</summary>
   public bool IsValidNow => ValidFrom <= DateTime.Now && DateTime.Now <= ValidUntil;

   /// <summary>Describes a certificate, pulling the signer's details apart.</summary>
   public static CertificateInfo Of(X509Certificate2 certificate) {
      var subject = certificate.SubjectName;
      var issuer = certificate.IssuerName;
      static string Part(X500DistinguishedName name, string oid) {
         // The names are walked in reverse, so where an attribute repeats the value met first in
         // that order is returned.
         foreach (var rdn in name.EnumerateRelativeDistinguishedNames(reversed: true)) {
#pragma warning disable CA1416
            // Multi-valued names are skipped, so an attribute that shares its name with another is
            // not found.
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid) {
               return rdn.GetSingleElementValue() ?? "";
            }
#pragma warning restore CA1416
         }
         return "";
      }
      // The issuer's common name is preferred, then its organisation when that is absent.
      string issuerName = Part(issuer, "2.5.4.3");
      if (issuerName.Length is 0) {
         issuerName = Part(issuer, "2.5.4.10");
      }
      var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
      // A certificate without a key usage extension is taken to allow any use, so only one that
      // states its usages can be turned away.
      bool forDocuments = usage is null
         || (usage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) is not 0;
      var enhanced = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
      // Likewise a missing extended key usage allows signing; one that exists must list at least
      // one of the document usages.
      bool forPdf = enhanced is null || enhanced.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
         .Any(oid => oid.Value is { } v && DocumentUsages.Contains(v));
      string email = Part(subject, "1.2.840.113549.1.9.1");
      if (email.Length is 0) {
         // When the subject holds no e-mail attribute, the address is looked for elsewhere in the
         // certificate, such as an alternative name.
         email = certificate.GetNameInfo(X509NameType.EmailName, false) ?? "";
      }
      return new CertificateInfo {
         Name = Part(subject, "2.5.4.3") is { Length: > 0 } n ? n : certificate.GetNameInfo(X509NameType.SimpleName, false) ?? "",
         Email = email,
         Organization = Part(subject, "2.5.4.10"),
         Department = Part(subject, "2.5.4.11"),
         Issuer = issuerName,
         ValidFrom = certificate.NotBefore,
         ValidUntil = certificate.NotAfter,
         IsSelfSigned = IssuedByItself(certificate),
         IsForSigningDocuments = forDocuments && forPdf,
         Fingerprint = certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToLowerInvariant(),
      };
   }

   /// <summary>Whether the certificate is its own issuer and chains to no authority.</summary>
   /// <remarks>
   /// The subject and issuer distinguished names must be the same, and a chain built for the
   /// certificate must hold it alone, with no fault other than an untrusted root, an expired date,
   /// or an unsupported critical extension.
   /// </remarks>
   public static bool IssuedByItself(X509Certificate2 certificate) {
      // Equal raw names are required first, so only a certificate naming itself pays for building
      // a chain.
      if (!certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)) {
         return false;
      }
      using var chain = new X509Chain();
      // No revocation lookups or downloads, so the check stays offline and cannot stall the
      // signing dialog.
      chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
      chain.ChainPolicy.DisableCertificateDownloads = true;
      chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
      chain.Build(certificate);
      // A chain of one holds the certificate alone; a root that is not trusted, an expired date or
      // an unsupported critical extension still count as issued by itself.
      return chain.ChainElements.Count is 1 && chain.ChainStatus.All(status => status.Status switch {
         X509ChainStatusFlags.UntrustedRoot or X509ChainStatusFlags.NoError or X509ChainStatusFlags.NotTimeValid or X509ChainStatusFlags.HasNotSupportedCriticalExtension => true,
         var other => false,
      });
   }

   /// <summary>The extended key usages that a PDF signature is allowed to assert.</summary>
   private static readonly HashSet<string> DocumentUsages = [
      "1.3.6.1.5.5.7.3.4",      // email protection
      "1.3.6.1.5.5.7.3.36",     // document signing
      "1.3.6.1.4.1.311.10.3.12", // Microsoft document signing
      "1.2.840.113583.1.1.5",   // Adobe PDF signing
      "2.5.29.37.0",            // any extended key usage
      "1.3.6.1.5.5.7.3.2",      // client authentication
   ];
}
