/*
 * Signs a one-page document with PdfSigner.Sign and reads it back with SignatureCheck.Signatures.
 * The tests cover integrity, signer details, timestamps and changes made after signing.
 * TimestampAuthority answers timestamp requests in-process, so no network is needed. WithPageEntry
 * writes an incremental update that changes one page entry, and it is used both before and after
 * signing.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ObreVia.Engine;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Signing;
using Xunit;

namespace ObreVia.Tests.Signing;

/// <summary>Signing and checking as the app does it: PdfSigner.Sign, then SignatureCheck.Signatures.</summary>
public class SignatureTests
{
    private static byte[] OnePage()
    {
        using var document = new PdfDocument();
        document.InsertBlankPage(0, new PdfSize(612, 792));
        document.Draw(0, [new PdfDocument.TextLine("Signed text", new PdfPoint(72, 700), 14)]);
        return document.Data();
    }

    /// <summary>
    /// The rectangle places the signature's field on page 0. PrivateKey stays null unless a
    /// separate key is passed.
    /// </summary>
    private static SignatureRequest Request(X509Certificate2 certificate, AsymmetricAlgorithm? key = null) => new()
    {
        Page = 0,
        Rect = new PdfRect(72, 72, 200, 60),
        Certificate = certificate,
        PrivateKey = key,
        SignerName = "Ana Test",
        Reason = "Approved",
    };

    private static SignatureInfo Check(byte[] pdf)
    {
        using var document = new PdfDocument(pdf);
        return Assert.Single(SignatureCheck.Signatures(document, ""));
    }

    private static byte[] Signed() =>
        PdfSigner.Sign(OnePage(), "", Request(PdfSigner.MakeSelfSignedCertificate("Ana Test", "", "", "", 1)));

    [Fact]
    public void SignsAndVerifiesWithRsaAndWithASeparateEcdsaKey()
    {
        SignatureInfo rsa = Check(Signed());
        Assert.Equal(SignatureInfo.IntegrityState.Intact, rsa.Integrity);
        Assert.Equal(SignatureInfo.ChangeState.None, rsa.ChangesAfterSigning);
        Assert.Equal("Ana Test", rsa.SignerName);
        Assert.Equal("Approved", rsa.Reason);
        // ETSI.CAdES.detached is the PAdES form of a detached CMS signature.
        Assert.Equal("ETSI.CAdES.detached", rsa.SubFilter);

        // A token identity: the certificate carries no key, the key comes beside it.
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Ana Test", key, HashAlgorithmName.SHA256);
        using X509Certificate2 withKey = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Loading from the raw bytes alone gives a certificate without its private key, so the
        // ECDSA key can only come from the request.
        X509Certificate2 bare = X509CertificateLoader.LoadCertificate(withKey.RawData);
        SignatureInfo ec = Check(PdfSigner.Sign(OnePage(), "", Request(bare, key)));
        Assert.Equal(SignatureInfo.IntegrityState.Intact, ec.Integrity);
        Assert.Equal(bare.RawData, ec.SignerCertificate!.RawData);
    }

    [Fact]
    public void AcceptsATimestampToken()
    {
        byte[] signed = PdfSigner.Sign(OnePage(), "", Request(PdfSigner.MakeSelfSignedCertificate("Ana Test", "", "", "", 1)),
            TimestampAuthority.Answer, out string? problem);
        Assert.Null(problem);
        SignatureInfo info = Check(signed);
        Assert.Equal(SignatureInfo.IntegrityState.Intact, info.Integrity);
        Assert.True(info.TimestampMatches);
        Assert.NotNull(info.Timestamp);
        // The TSA certificate is read from the token, where EndCertOnly put it.
        Assert.Contains(info.TimestampCertificates, c => c.Subject == "CN=Test TSA");
    }

    [Fact]
    public void AChangedByteBreaksTheSignature()
    {
        byte[] signed = Signed();
        // A byte of the binary comment on the second line: covered, and harmless to the reader.
        signed[10] ^= 0x01;
        // The file still parses, so the check reports Broken rather than failing.
        Assert.Equal(SignatureInfo.IntegrityState.Broken, Check(signed).Integrity);
    }

    [Fact]
    public void AnAnnotationOrAPageChangeAfterSigningIsReported()
    {
        using var document = new PdfDocument(Signed());
        Assert.True(document.Add(new Markup(Markup.Kind.Rectangle, Rgba.Black) { Rects = [new PdfRect(300, 300, 80, 40)] }, 0));
        // An incremental save appends after the signed bytes. The signature stays intact but no
        // longer covers the whole file, and the appended change is rated as an annotation.
        SignatureInfo info = Check(document.Data(incremental: true));
        Assert.Equal(SignatureInfo.IntegrityState.Intact, info.Integrity);
        Assert.Equal(SignatureInfo.ChangeState.AnnotationsAdded, info.ChangesAfterSigning);
        Assert.False(info.CoversWholeDocument);

        // A whole number of the page raised by one after signing, however large it is.
        static byte[] WithPageEntry(byte[] pdf, long value)
        {
            // Opens the file, copies page 0's dictionary and sets StructParents. The copy is then
            // saved as that page's new version in an incremental update.
            PdfFile file = PdfFile.Open(pdf, null);
            var update = new PdfUpdate(file);
            PdfReference reference = file.Pages()[0];
            var page = ((PdfDictionary)file.Get(reference)!).Copy();
            page["StructParents"] = new PdfNumber(value);
            update.Set(reference, page);
            return update.Save(out _);
        }
        // The page has StructParents 200000 before signing. Raising it to 200001 afterwards is a
        // page change that is neither markup nor validation data, so the state is Other.
        byte[] signed = PdfSigner.Sign(WithPageEntry(OnePage(), 200000), "", Request(PdfSigner.MakeSelfSignedCertificate("Ana Test", "", "", "", 1)));
        Assert.Equal(SignatureInfo.ChangeState.Other, Check(WithPageEntry(signed, 200001)).ChangesAfterSigning);
    }

    /// <summary>Answers an RFC 3161 request in-process with a token signed by a self-signed TSA certificate.</summary>
    private static class TimestampAuthority
    {
        /// <summary>
        /// Made once, on the class's first use, and shared by every answer.
        /// </summary>
        private static readonly X509Certificate2 Certificate = MakeCertificate();

        private static X509Certificate2 MakeCertificate()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Test TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], critical: true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        public static byte[] Answer(byte[] query)
        {
            // The query must decode, otherwise the assertion fails the test before any token is
            // built.
            Assert.True(Rfc3161TimestampRequest.TryDecode(query, out Rfc3161TimestampRequest? request, out _));
            // The hash algorithm, message hash and nonce are copied from the request, so the token
            // matches it. The serial is the bytes 1, 2, 3.
            var info = new Rfc3161TimestampTokenInfo(new Oid("1.2.3.4.1"), request!.HashAlgorithmId, request.GetMessageHash(),
                new byte[] { 1, 2, 3 }, DateTimeOffset.UtcNow, nonce: request.GetNonce());
            var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
            // The signing-certificate attribute binds the token's signature to the TSA
            // certificate.
            var signer = new CmsSigner(Certificate) { IncludeOption = X509IncludeOption.EndCertOnly };
            signer.SignedAttributes.Add(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"),
                PdfSigner.SigningCertificateV2(Certificate)));
            token.ComputeSignature(signer);

            var response = new AsnWriter(AsnEncodingRules.DER);
            // The reply takes the RFC 3161 response shape: a SEQUENCE of the status info followed
            // by the token.
            using (response.PushSequence())
            {
                using (response.PushSequence()) response.WriteInteger(0); // granted
                response.WriteEncodedValue(token.Encode());
            }
            return response.Encode();
        }
    }
}
