/*
 * Signs a PDF by appending an incremental update that adds a signature dictionary, a signature
 * widget on the requested page and an AcroForm field entry, then fills in the reserved ByteRange
 * and Contents placeholders in the saved bytes. Sign builds the objects through one PdfUpdate,
 * saves it, finds both placeholders after the signature object's offset, and hands the covered
 * bytes to Cms. Cms produces a detached SHA-256 CMS and, if a source is given, attaches an RFC
 * 3161 timestamp as an unsigned attribute. SigningCertificateV2 encodes a signed attribute,
 * AppearanceStream draws visible signatures, and MakeSelfSignedCertificate builds a certificate
 * that can sign.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Text;
using ObreVia.Engine.Objects;

namespace ObreVia.Engine.Signing;

/// <summary>Places a PAdES/CAdES-BES signature: a PKCS#7/CMS "detached" digital signature with
/// the signing certificate and time, embedded as an approval/certification signature in an AcroForm
/// signature field. Every byte the signature does not cover is left exactly as it was.</summary>
public static class PdfSigner {
    // Room for the CMS besides the certificates: the signature, its attributes and a timestamp.
    private const int BaseRoom = 24576;
    /// <summary>
    /// Each number has ten digits of room, so the real ranges can be written over the placeholder
    /// later without changing its length and moving any offset.
    /// </summary>
    private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    // The text of an appearance is written in code page 1252.
    static PdfSigner() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Signs the document and creates the update. Throws <see cref="PdfException"/> if the
    /// signature cannot be made.</summary>
    public static byte[] Sign(byte[] pdf, string password, SignatureRequest request,
        Func<byte[], byte[]>? timestamp = null) {
        // The timestamp is not optional here, so a failing timestamp source ends the signing with
        // its exception.
        return Sign(pdf, password, request, timestamp, false, out _);
    }

    /// <summary>The same, but a timestamp that could not be obtained is not an error: the signature
    /// is made without it and the fact is returned in <paramref name="timestampProblem"/>.</summary>
    public static byte[] Sign(byte[] pdf, string password, SignatureRequest request,
        Func<byte[], byte[]>? timestamp, out string? timestampProblem) {
        // Any timestamp failure is reported through timestampProblem, and the signature is
        // returned without the timestamp.
        return Sign(pdf, password, request, timestamp, true, out timestampProblem);
    }

    private static byte[] Sign(byte[] pdf, string password, SignatureRequest request,
        Func<byte[], byte[]>? timestamp, bool timestampOptional, out string? timestampProblem) {
        PdfFile document = PdfFile.Open(pdf, password, true);
        PdfUpdate update = new(document);
        List<PdfReference> pages = document.Pages();
        if (request.Page < 0 || request.Page >= pages.Count)
            throw new PdfException(PdfError.OperationFailed, "No such page.");
        PdfReference pageReference = pages[request.Page];
        // The page is changed on this copy and written back through update.Set further down.
        PdfDictionary page = (document.Get(pageReference) as PdfDictionary)?.Copy()
            ?? throw new PdfException(PdfError.Damaged);

        // The bytes kept for the CMS. For example, a 1300-byte signer certificate and a 2700-byte
        // chain give 24576 + 4000 = 28576 bytes, so Contents holds 57152 hex zeros.
        int cmsSize = BaseRoom + request.Chain.Sum(certificate => certificate.RawData.Length)
            + request.Certificate.RawData.Length;
        PdfDictionary signature = new() {
            ["Type"] = new PdfName("Sig"),
            ["Filter"] = new PdfName("Adobe.PPKLite"),
            ["SubFilter"] = new PdfName("ETSI.CAdES.detached"),
            ["ByteRange"] = new PdfRaw(Encoding.ASCII.GetBytes(ByteRangePlaceholder)),
            ["Contents"] = new PdfRaw(Encoding.ASCII.GetBytes("<" + new string('0', cmsSize * 2) + ">")),
            ["M"] = PdfString.FromText(PdfDocument.PdfDate(DateTimeOffset.Now)),
            ["Name"] = PdfString.FromText(request.SignerName)
        };
        // An empty reason or location leaves out the key.
        if (request.Reason.Length > 0) signature["Reason"] = PdfString.FromText(request.Reason);
        if (request.Location.Length > 0) signature["Location"] = PdfString.FromText(request.Location);
        signature["Prop_Build"] = new PdfDictionary {
            ["App"] = new PdfDictionary { ["Name"] = new PdfName("ObreVia") }
        };
        PdfReference signatureReference = update.Add(signature);

        // Only a rectangle with positive width and height makes a visible signature; otherwise the
        // widget gets an empty rectangle.
        bool visible = request.Rect is { Width: > 0, Height: > 0 };
        PdfRect rect = visible ? request.Rect : PdfRect.Empty;
        PdfDictionary widget = new() {
            ["Type"] = new PdfName("Annot"),
            ["Subtype"] = new PdfName("Widget"),
            ["FT"] = new PdfName("Sig"),
            ["T"] = PdfString.FromText("Signature " + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()),
            ["V"] = signatureReference,
            ["F"] = new PdfNumber(132),
            ["Rect"] = Array(rect.MinX, rect.MinY, rect.MaxX, rect.MaxY),
            ["P"] = pageReference
        };
        if (visible && request.Appearance is { } look) {
            // Normalizes any multiple of 90 to 0–3. A Rotate of -90 gives -1 % 4 = -1, then (-1 +
            // 4) % 4 = 3; a Rotate of 450 gives 5 % 4 = 1.
            int rotation = (((document.Resolve(document.Inherited(page, "Rotate")) as PdfNumber)?.Int ?? 0) / 90 % 4 + 4) % 4;
            widget["AP"] = new PdfDictionary { ["N"] = update.Add(AppearanceStream(look, rotation)) };
        }

        PdfReference widgetReference = update.Add(widget);
        // Annots may be an indirect array, which is replaced through the update, an inline array,
        // which is replaced in the page copy, or missing; anything else is replaced by a new
        // one-element array.
        switch (page["Annots"]) {
            case PdfReference reference when document.Get(reference) is PdfArray stored:
                update.Set(reference, new PdfArray([.. stored.Items, widgetReference]));
                break;
            case PdfArray stored:
                page["Annots"] = new PdfArray([.. stored.Items, widgetReference]);
                break;
            default:
                page["Annots"] = new PdfArray([widgetReference]);
                break;
        }
        update.Set(pageReference, page);

        PdfReference root = document.Trailer["Root"] as PdfReference
            ?? throw new PdfException(PdfError.Damaged);
        PdfDictionary catalog = document.Catalog?.Copy() ?? throw new PdfException(PdfError.Damaged);
        PdfReference? acroformReference = catalog["AcroForm"] as PdfReference;
        // AcroForm may be stored indirectly or inline in the catalog; either way a copy is edited.
        PdfDictionary acroform = acroformReference != null
            ? (document.Get(acroformReference) as PdfDictionary)?.Copy() ?? new PdfDictionary()
            : (catalog["AcroForm"] as PdfDictionary)?.Copy() ?? new PdfDictionary();
        switch (acroform["Fields"]) {
            case PdfReference reference when document.Get(reference) is PdfArray stored:
                update.Set(reference, new PdfArray([.. stored.Items, widgetReference]));
                break;
            case PdfArray stored:
                acroform["Fields"] = new PdfArray([.. stored.Items, widgetReference]);
                break;
            default:
                acroform["Fields"] = new PdfArray([widgetReference]);
                break;
        }
        // Keeps any existing bits and sets SignaturesExist (1) and AppendOnly (2).
        acroform["SigFlags"] = new PdfNumber(((document.Resolve(acroform["SigFlags"]) as PdfNumber)?.Int ?? 0) | 3);
        // An indirect AcroForm is rewritten in place; an inline or missing one becomes a new
        // object, and the catalog is rewritten to point to it.
        if (acroformReference != null) update.Set(acroformReference, acroform);
        else {
            catalog["AcroForm"] = update.Add(acroform);
            update.Set(root, catalog);
        }

        // The offsets are keyed by object number and locate each object in the saved bytes.
        byte[] signedFile = update.Save(out Dictionary<int, long> offsets);
        // The placeholders are searched from where the signature object starts.
        long position = offsets[signatureReference.Number];
        int placeholder = IndexOf(signedFile, Encoding.ASCII.GetBytes(ByteRangePlaceholder), (int)position);
        // hex is the index of the '<' that opens the zero-filled Contents string.
        int hex = IndexOf(signedFile, "<00000000"u8.ToArray(), (int)position);
        if (placeholder < 0 || hex < 0) throw new PdfException(PdfError.OperationFailed, "The signature could not be written.");
        // Skips the '<', the 2 × cmsSize hex digits and the '>', so afterHex is the first byte
        // after the string.
        int afterHex = hex + cmsSize * 2 + 2;
        // The ranges count from the %PDF- header, as the offsets of the update do; bytes before the
        // header are not covered.
        int header = document.HeaderOffset;
        // With header 0, hex at 1000, cmsSize 28576 and a 60000-byte file, afterHex is 58154 and
        // the ranges are [0 1000 58154 1846]; the Contents string alone is left out.
        long[] byteRange = [0, hex - header, afterHex - header, signedFile.Length - afterHex];
        string rewritten = $"[{byteRange[0]} {byteRange[1]} {byteRange[2]} {byteRange[3]}]"
            .PadRight(ByteRangePlaceholder.Length);
        Encoding.ASCII.GetBytes(rewritten).CopyTo(signedFile, placeholder);
        // The covered bytes are joined in file order: header to '<', then '>' onward to the end.
        // They already include the rewritten ByteRange.
        ReadOnlySpan<byte> coveredBefore = signedFile.AsSpan(header, hex - header);
        ReadOnlySpan<byte> coveredAfter = signedFile.AsSpan(afterHex);
        byte[] coveredBytes = new byte[coveredBefore.Length + coveredAfter.Length];
        coveredBefore.CopyTo(coveredBytes);
        coveredAfter.CopyTo(coveredBytes.AsSpan(coveredBefore.Length));

        (byte[] signedCms, byte[] withoutTimestamp, string? problem) = Cms(coveredBytes, request, timestamp, timestampOptional);
        byte[] cms = signedCms;
        // When the timestamp makes the CMS too big and is optional, the untimestamped signature is
        // used instead.
        if (cms.Length > cmsSize && timestamp != null && timestampOptional) {
            cms = withoutTimestamp;
            problem = "The timestamp is larger than the room kept for it.";
        }
        // Reached when even the untimestamped CMS does not fit, or when the timestamp was
        // required.
        if (cms.Length > cmsSize) throw new PdfException(PdfError.OperationFailed, "The signature has not enough room for the certificates and the timestamp.");
        timestampProblem = problem;
        // The hex is written just after the '<'; the zeros left after it stay as padding inside
        // the string.
        Encoding.ASCII.GetBytes(Convert.ToHexString(cms)).CopyTo(signedFile, hex + 1);
        return signedFile;
    }

    private static int IndexOf(byte[] data, byte[] value, int from) => PdfParser.IndexOf(data, value, from);

    private static PdfArray Array(params double[] values) => new([.. values.Select(v => (PdfObject)new PdfNumber(v))]);

    /// <summary>The detached CMS over the given bytes, signed with SHA-256 and carrying the
    /// <id-aa-signingCertificateV2> attribute, with a timestamp if a source for it is given.</summary>
    public static byte[] Cms(byte[] signed, SignatureRequest request, Func<byte[], byte[]>? timestamp) {
        // Used on its own, a timestamp failure is not optional and propagates.
        return Cms(signed, request, timestamp, false).signed;
    }

    private static (byte[] signed, byte[] withoutTimestamp, string? problem) Cms(byte[] signed,
        SignatureRequest request, Func<byte[], byte[]>? timestamp, bool timestampOptional) {
        // Detached: the covered bytes are only digested, not carried in the message.
        SignedCms message = new(new ContentInfo(signed), detached: true);
        // EndCertOnly puts the signer's certificate in the message; the chain is added separately
        // below.
        CmsSigner signer = new(SubjectIdentifierType.IssuerAndSerialNumber, request.Certificate, request.PrivateKey) {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // sha256
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        // Adds id-aa-signingCertificateV2 as a signed attribute, binding the signer's certificate
        // hash into the signature.
        signer.SignedAttributes.Add(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"),
            SigningCertificateV2(request.Certificate)));
        // The signer's own certificate is skipped if it also appears in the chain, so it is not
        // carried twice.
        foreach (X509Certificate2 certificate in request.Chain)
            if (!certificate.RawData.AsSpan().SequenceEqual(request.Certificate.RawData))
                signer.Certificates.Add(certificate);
        try {
            // silent false lets the key's provider show a prompt; cancelling it or a refused key
            // ends up in the catch below.
            message.ComputeSignature(signer, silent: false);
        }
        catch (CryptographicException exception) {
            throw new PdfException(PdfError.OperationFailed,
                "The signature was not made (the key refused or the signing was cancelled). " + exception.Message);
        }
        byte[] result = message.Encode();
        // With no timestamp source, both results are the same encoding.
        if (timestamp == null) return (result, result, null);
        try {
            // The request is built from the SignerInfo's signature value with SHA-256 and an
            // 8-byte random nonce. ProcessResponse checks the answer against this request and
            // throws if it does not match.
            SignerInfo info = message.SignerInfos[0];
            Rfc3161TimestampRequest timestampRequest = Rfc3161TimestampRequest.CreateFromSignerInfo(info,
                HashAlgorithmName.SHA256, requestSignerCertificates: true,
                nonce: RandomNumberGenerator.GetBytes(8));
            byte[] requestBytes = timestampRequest.Encode();
            byte[] responseBytes = timestamp(requestBytes);
            Rfc3161TimestampToken token = timestampRequest.ProcessResponse(responseBytes, out _);
            // The token is added as the unsigned attribute id-aa-signatureTimeStampToken, so the
            // signature value is unchanged and result stays a valid untimestamped encoding.
            info.AddUnsignedAttribute(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.14"),
                token.AsSignedCms().Encode()));
            return (message.Encode(), result, null);
        }
        catch (Exception exception) when (timestampOptional) {
            return (result, result, exception.Message);
        }
    }

    /// <summary>The DER of <c>SigningCertificateV2 ::= SEQUENCE { certs SEQUENCE OF ESSCertIDv2 }</c>
    /// with one certificate and the default hash algorithm (SHA-256, ETSI EN 319 122-1).</summary>
    public static byte[] SigningCertificateV2(X509Certificate2 certificate) {
        // DER omits a field that has its default value, so leaving out hashAlgorithm means
        // SHA-256.
        AsnWriter writer = new(AsnEncodingRules.DER);
        using (writer.PushSequence()) // SigningCertificateV2
        using (writer.PushSequence()) // certs
        using (writer.PushSequence()) // ESSCertIDv2 (no hashAlgorithm: SHA-256)
        {
            writer.WriteOctetString(SHA256.HashData(certificate.RawData));
            using (writer.PushSequence()) // issuerSerial
            {
                using (writer.PushSequence()) // GeneralNames
                {
                    // The issuer Name is wrapped in an explicit, constructed [4] tag because
                    // GeneralName is a CHOICE.
                    Asn1Tag directory = new(TagClass.ContextSpecific, 4, isConstructed: true); // directoryName
                    writer.PushSequence(directory);
                    // The issuer's DER is copied as is, so it matches the certificate byte for
                    // byte.
                    writer.WriteEncodedValue(certificate.IssuerName.RawData);
                    writer.PopSequence(directory);
                }
                // The serial number is written from the certificate's big-endian bytes.
                writer.WriteInteger(certificate.SerialNumberBytes.Span);
            }
        }
        return writer.Encode();
    }

    /// <summary>How the signature shows on the page: the drawing, the drawn name and the text lines,
    /// in the form's own coordinates, turned with the rotation of the page.</summary>
    private static PdfStream AppearanceStream(SignatureAppearance look, int rotation) {
        double width = look.Size.Width, height = look.Size.Height;
        // Numbers are formatted the same way the serializer writes PDF numbers.
        string N(double value) => PdfSerializer.Number(new PdfNumber(value));
        string Color(Rgba v, string op) => $"{N(v.Red)} {N(v.Green)} {N(v.Blue)} {op}\n";
        // The drawing's y axis runs down from the top; the form's runs up, so it is flipped here.
        StringBuilder content = new();
        // Converts the drawing's paths into m, l, c and h operators, flipping y as height − y;
        // with a height of 50, a point at y 10 is drawn at 40.
        void Path(IEnumerable<VectorPath> paths) {
            foreach (VectorPath path in paths)
                foreach (PathElement element in path.Elements)
                    content.Append(element.Type switch {
                        PathElement.Kind.Move => N(element.P1.X) + " " + N(height - element.P1.Y) + " m\n",
                        PathElement.Kind.Line => N(element.P1.X) + " " + N(height - element.P1.Y) + " l\n",
                        PathElement.Kind.Curve => $"{N(element.P1.X)} {N(height - element.P1.Y)} {N(element.P2.X)} {N(height - element.P2.Y)} {N(element.P3.X)} {N(height - element.P3.Y)} c\n",
                        _ => "h\n"
                    });
        }
        // Filled paths are painted together with one f and stroked paths with one S, both in the
        // ink color.
        List<VectorPath> fills = look.Drawing.Where(p => p.Filled).ToList();
        List<VectorPath> strokes = look.Drawing.Where(p => !p.Filled).ToList();
        content.Append("q\n");
        if (fills.Count > 0) { content.Append(Color(look.Ink, "rg")); Path(fills); content.Append("f\n"); }
        if (strokes.Count > 0) {
            content.Append(Color(look.Ink, "RG"));
            // The line width comes from the first stroked path, with 1 when it is zero or
            // negative; joins and caps are round.
            content.Append($"{N(strokes[0].LineWidth > 0 ? strokes[0].LineWidth : 1)} w 1 J 1 j\n");
            Path(strokes);
            content.Append("S\n");
        }
        // The name drawn as vector paths.
        if (look.TextDrawing.Count > 0) { content.Append(Color(look.TextColor, "rg")); Path(look.TextDrawing); content.Append("f\n"); }
        // Characters that code page 1252 cannot encode become the replacement character instead of
        // throwing.
        Encoding winAnsi = Encoding.GetEncoding(1252, EncoderFallback.ReplacementFallback, DecoderFallback.ReplacementFallback);
        // Empty lines are skipped; each remaining line is its own BT/ET block with the Helvetica
        // resource.
        foreach (AppearanceLine line in look.Lines.Where(l => l.Text.Length > 0)) {
            MemoryStream literal = new(); // the text as a PDF literal string
            PdfSerializer.WriteString(literal, winAnsi.GetBytes(line.Text), hexadecimal: false);
            content.Append($"BT\n/Helv {N(line.Size)} Tf\n{Color(look.TextColor, "rg")}{N(line.Baseline.X)} {N(height - line.Baseline.Y)} Td\n");
            // Latin1 maps each byte to one char and back, so the literal's bytes come out
            // unchanged when the content is encoded at the end.
            content.Append(Encoding.Latin1.GetString(literal.ToArray())).Append(" Tj\nET\n");
        }
        content.Append("Q\n");

        PdfDictionary form = new() {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["BBox"] = Array(0, 0, width, height),
            ["Resources"] = new PdfDictionary {
                ["Font"] = new PdfDictionary {
                    ["Helv"] = new PdfDictionary {
                        ["Type"] = new PdfName("Font"),
                        ["Subtype"] = new PdfName("Type1"),
                        ["BaseFont"] = new PdfName("Helvetica"),
                        ["Encoding"] = new PdfName("WinAnsiEncoding")
                    }
                }
            }
        };
        // For rotation 1, (x, y) maps to (height − y, x), so the BBox corner (width, height) lands
        // at (0, width) and the drawing keeps the upright orientation on a page turned 90°.
        double[]? matrix = rotation switch {
            1 => [0, 1, -1, 0, height, 0],
            2 => [-1, 0, 0, -1, width, height],
            3 => [0, -1, 1, 0, 0, width],
            _ => null
        };
        // The form draws in its BBox; the matrix is what the viewer applies to put it on the rotated
        // page.
        if (matrix != null) form["Matrix"] = Array(matrix);
        byte[] drawn = Encoding.Latin1.GetBytes(content.ToString());
        // The content stream is stored deflated and marked FlateDecode.
        form["Filter"] = new PdfName("FlateDecode");
        return new PdfStream(form, StreamFilters.Deflate(drawn));
    }

    /// <summary>A self-signed signing certificate (CN / E / OU / O), valid for the given number of
    /// years (at least one) and good for the non-repudiation / document-signing uses.</summary>
    public static X509Certificate2 MakeSelfSignedCertificate(string name, string email, string organization, string department, int years) {
        // CN is always present; E, OU and O are added in that order only when not empty.
        List<string> parts = ["CN=" + Escape(name)];
        if (email.Length > 0) parts.Add("E=" + Escape(email));
        if (department.Length > 0) parts.Add("OU=" + Escape(department));
        if (organization.Length > 0) parts.Add("O=" + Escape(organization));
        using RSA key = RSA.Create(3072);
        // The certificate is signed with SHA-256 and PKCS#1 padding by the key that it certifies.
        CertificateRequest request = new(string.Join(", ", parts), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Key usage is critical and limited to digital signature and non-repudiation.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection {
            new("1.3.6.1.4.1.311.10.3.12"), // Document signing
            new("1.3.6.1.5.5.7.3.4"), // E-mail protection
            new("1.2.840.113583.1.1.5") // Adobe Authentic Document Trust
        }, critical: false));
        // The subject key identifier is derived from the request's public key.
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
        // Starting five minutes back keeps a verifier whose clock is slightly behind from seeing
        // the certificate as not yet valid.
        DateTimeOffset start = DateTimeOffset.UtcNow.AddMinutes(-5);
        // A years value below 1 is raised to 1.
        return request.CreateSelfSigned(start, start.AddYears(Math.Max(years, 1)));
    }

    /// <summary>
    /// A value is quoted when it holds a distinguished-name special character or leading or
    /// trailing whitespace, with inner quotes doubled; "Doe, Jane" becomes "\"Doe, Jane\"".
    /// </summary>
    private static string Escape(string value) => value.IndexOfAny(new[] { ',', '+', '"', '\\', '<', '>', ';', '=' }) < 0 && value.Trim().Length == value.Length
        ? value
        : "\"" + value.Replace("\"", "\"\"") + "\"";
}
