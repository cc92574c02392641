/*
 * Reads each signature's contents, byte ranges, sub-filter, reason, time and DocMDP permission
 * through pdfium into Found records, then checks each one against the document's source bytes in
 * Check. Check decodes the CMS envelope, confirms the byte ranges surround the stored hex
 * contents, hashes the signed ranges according to the sub-filter, and tests the signer certificate
 * against any certificate-hash attribute. It then gathers signing time, RFC 3161 timestamp tokens
 * and their certificates, and asks Revisions.Changes about later edits when the signature stops
 * short of the file's end. A document without source data yields an empty list.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ObreVia.Engine.Objects;
using ObreVia.Engine.Pdfium;
using static ObreVia.Engine.Pdfium.Pdfium;

namespace ObreVia.Engine.Signing;

public static class SignatureCheck
{
    public static unsafe List<SignatureInfo> Signatures(PdfDocument document, string? password = null)
    {
        var file = document.SourceData;
        if (file is null)
            return [];

        // Only the pdfium reads run inside the Run callback; they produce plain Found records, and
        // all cryptographic checking happens afterwards on managed copies.
        var signatures = Run(() =>
        {
            var found = new List<Found>();
            // A zero handle is treated as a document with no signatures.
            var total = document.Handle == 0 ? 0 : Native.FPDF_GetSignatureCount(document.Handle);
            for (var index = 0; index < total; index++)
            {
                var signature = Native.FPDF_GetSignatureObject(document.Handle, index);
                if (signature == 0) continue;

                // The first call with a null buffer and zero length returns the size needed; the
                // second call fills the array allocated to that size.
                var contentLength = Native.FPDFSignatureObj_GetContents(signature, null, 0);
                var contents = new byte[contentLength];
                unsafe { fixed (byte* pointer = contents) Native.FPDFSignatureObj_GetContents(signature, pointer, contentLength); }

                var rangeLength = Native.FPDFSignatureObj_GetByteRange(signature, null, 0);
                var values = new int[rangeLength];
                unsafe { fixed (int* pointer = values) Native.FPDFSignatureObj_GetByteRange(signature, pointer, rangeLength); }

                var subFilter = ReadBytes((buffer, length) =>
                    Native.FPDFSignatureObj_GetSubFilter(signature, (byte*)buffer, length));
                var reason = ReadWideBytes((pointer, length) => Native.FPDFSignatureObj_GetReason(signature, (void*)pointer, length));
                var time = ReadBytes((buffer, length) =>
                    Native.FPDFSignatureObj_GetTime(signature, (byte*)buffer, length));
                var rawPermission = Native.FPDFSignatureObj_GetDocMDPPermission(signature);
                found.Add(new Found(index, contents, values.Select(static value => (long)value).ToArray(),
                    subFilter, reason, time,
                    rawPermission is >= 1 and <= 3 ? (SignatureInfo.CertificationLevel)rawPermission : null));
            }
            return found;
        });

        return signatures.Select(f => Check(file, f, password)).ToList();
    }

    private static SignatureInfo Check(byte[] pdf, Found found, string? password)
    {
        // Byte-range offsets are applied to the file starting at the index FindHeader returns, so
        // every slice below is taken from that view rather than from the raw array.
        var start = PdfFile.FindHeader(pdf);
        var view = pdf.AsSpan(start);
        var integrity = SignatureInfo.IntegrityState.Unknown;
        var coversWholeFile = false;
        var signedCms = (SignedCms?)null;
        // If the contents cannot be decoded as CMS, signedCms stays null and the integrity stays
        // Unknown.
        var der = DerOnly(found.Contents);
        try
        {
            signedCms = new SignedCms();
            signedCms.Decode(der);
        }
        catch (CryptographicException)
        {
            signedCms = null;
        }

        var subFilter = found.SubFilter;
        // An empty sub-filter is handled like the detached forms; any sub-filter that is neither
        // detached nor adbe.pkcs7.sha1 leaves the integrity Unknown even when decoding succeeds.
        var detached = subFilter.Length == 0 || subFilter is "adbe.pkcs7.detached" or "ETSI.CAdES.detached";
        if (signedCms is not null)
        {
            // The ranges are validated before any slicing, so the slices below cannot fall outside
            // the view.
            if (!ByteRangeIsSound(view, found.Contents, found.Ranges))
            {
                integrity = SignatureInfo.IntegrityState.Broken;
            }
            else
            {
                var ranges = found.Ranges;
                // For ranges [0, 1000, 9000, 500] and a view of 9500 bytes, the second range ends
                // at 9500, so the signature covers the whole file.
                coversWholeFile = ranges[2] + ranges[3] == view.Length;
                var first = view.Slice(0, (int)ranges[1]);
                var second = view.Slice((int)ranges[2], (int)ranges[3]);
                var offset = 0;
                // The signed data is the two ranges joined, which is everything except the hex
                // gap; with the example above that is 1000 + 500 = 1500 bytes.
                var carried = new byte[first.Length + second.Length];

                var carriedSpan = carried.AsSpan();
                first.CopyTo(carriedSpan.Slice(offset, first.Length));
                offset += first.Length;
                second.CopyTo(carriedSpan.Slice(offset, second.Length));

                try
                {
                    if (detached)
                    {
                        // A second SignedCms is built because a detached signature can only be
                        // checked when the external content is supplied at construction;
                        // verifySignatureOnly skips certificate chain validation.
                        var verifier = new SignedCms(new ContentInfo(carried), detached: true);
                        verifier.Decode(der);
                        verifier.CheckSignature(verifySignatureOnly: true);
                        integrity = SignatureInfo.IntegrityState.Intact;
                    }
                    else if (subFilter == "adbe.pkcs7.sha1")
                    {
                        // For this sub-filter the envelope carries content of its own, which must
                        // equal the SHA-1 digest of the signed bytes.
                        signedCms.CheckSignature(verifySignatureOnly: true);
                        integrity = signedCms.ContentInfo.Content
                                        .AsSpan()
                                        .SequenceEqual(SHA1.HashData(carried))
                            ? SignatureInfo.IntegrityState.Intact
                            : SignatureInfo.IntegrityState.Broken;
                    }
                }
                catch (CryptographicException)
                {
                    integrity = SignatureInfo.IntegrityState.Broken;
                }
            }
        }

        // Only the first signer is examined; everything below depends on it.
        var signer = signedCms is { SignerInfos.Count: > 0 } cms ? cms.SignerInfos[0] : null;
        var certificate = signer?.Certificate;
        // The certificate-hash check can only turn Intact into Broken; it never raises Unknown.
        if (integrity == SignatureInfo.IntegrityState.Intact
            && signer is not null && !NamesCertificate(signer, certificate))
        {
            integrity = SignatureInfo.IntegrityState.Broken;
        }

        DateTimeOffset? signed = null;
        DateTimeOffset? trustedTime = null;
        var timestampMatches = false;
        var timestampCertificates = new List<X509Certificate2>();
        if (signer is not null)
        {
            foreach (var attribute in signer.SignedAttributes)
            {
                // When several signing-time attributes are present, the last one wins.
                if (attribute.Oid.Value == "1.2.840.113549.1.9.5" && attribute.Values.Count > 0)
                    signed = new Pkcs9SigningTime(attribute.Values[0].RawData).SigningTime;
            }

            foreach (var attribute in signer.UnsignedAttributes)
            {
                if (attribute.Oid.Value != "1.2.840.113549.1.9.16.2.14" || attribute.Values.Count == 0) continue;
                // Attributes that fail to decode as a timestamp token are skipped, and every
                // decoded token overwrites trustedTime and timestampMatches, so the last decodable
                // token decides both.
                if (!Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _)) continue;
                trustedTime = token.TokenInfo.Timestamp;
                timestampMatches = token.VerifySignatureForSignerInfo(signer, out var tsCertificate);
                if (tsCertificate is not null) timestampCertificates.Add(tsCertificate);
                // The token's own certificates are appended after the one that signed it, leaving
                // out a byte-for-byte copy of that signing certificate.
                foreach (var certificateInToken in token.AsSignedCms().Certificates)
                {
                    if (tsCertificate is null || !certificateInToken.RawData.AsSpan()
                            .SequenceEqual(tsCertificate.RawData))
                        timestampCertificates.Add(certificateInToken);
                }
            }
        }

        // Coverage of the whole file means nothing was appended after signing; otherwise the state
        // stays Unknown unless the revision analysis below runs.
        var changes = coversWholeFile
            ? SignatureInfo.ChangeState.None
            : SignatureInfo.ChangeState.Unknown;
        // Later revisions are only inspected for an intact signature; the end of the second range
        // marks where the signed revision ends.
        if (integrity == SignatureInfo.IntegrityState.Intact && !coversWholeFile && found.Ranges.Length == 4)
            changes = Revisions.Changes(pdf, found.Ranges[2] + found.Ranges[3], password, found.Certification);

        // Date prefers the time string pdfium reported and falls back to the signed signing-time
        // attribute when that string does not parse.
        return new SignatureInfo
        {
            Index = found.Index,
            SignerName = certificate?.GetNameInfo(X509NameType.SimpleName, false) ?? "",
            Reason = found.Reason,
            Date = ParseDate(found.Time) ?? signed,
            Timestamp = trustedTime,
            TimestampMatches = timestampMatches,
            TimestampCertificates = timestampCertificates,
            Integrity = integrity,
            ChangesAfterSigning = changes,
            Certification = found.Certification,
            SignerCertificate = certificate,
            Certificates = signedCms?.Certificates.ToArray() ?? Array.Empty<X509Certificate2>(),
            SubFilter = found.SubFilter,
        };
    }

    /// The contents pdfium reports may be BER-encoded and padded out to the reserved space.
    /// Keep just the first encoded element.
    private static byte[] DerOnly(byte[] contents)
    {
        try
        {
            // encodedLength covers the first element's tag, length and content; for an 8192-byte
            // reserve holding a 3000-byte element it is 3000. When parsing fails the untrimmed
            // array is returned and left for SignedCms.Decode to reject.
            AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out var encodedLength);
            return contents[..encodedLength];
        }
        catch (AsnContentException)
        {
            return contents;
        }
    }

    /// The four PDF 1.7 condition checks against the ranges the document declares.
    public static bool ByteRangeIsSound(ReadOnlySpan<byte> pdf, byte[] contents, long[] ranges)
    {
        // The first range must start at offset 0 and be non-empty, so ranges[1] is both its length
        // and the offset where the gap begins.
        if (ranges.Length != 4 || ranges[0] != 0 || ranges[1] <= 0 || ranges[2] < 0 || ranges[3] < 0)
            return false;
        var gapStart = ranges[1];
        var gapEnd = ranges[2];
        // The gap needs at least two bytes to hold the opening and closing angle brackets, and the
        // second range must end inside the file.
        if (gapEnd < gapStart + 2 || gapEnd + ranges[3] > pdf.Length) return false;
        if (pdf[(int)gapStart] != (byte)'<' || pdf[(int)gapEnd - 1] != (byte)'>') return false;

        // The envelope hex between the angle brackets.
        var envelope = new List<byte>();
        var pending = -1;
        // Whitespace between hex digits is ignored, and any other non-hex byte fails the check.
        for (var i = gapStart + 1; i < gapEnd - 1; i++)
        {
            var c = pdf[(int)i];
            if (PdfParser.IsWhitespace(c)) continue;
            var digit = PdfParser.Hex(c);
            if (digit < 0) return false;
            if (pending < 0) pending = digit;
            else
            {
                envelope.Add((byte)((pending << 4) | digit));
                pending = -1;
            }
        }
        // An odd final digit is padded with zero, so the hex text 3A0 becomes the bytes 0x3A and
        // 0x00.
        if (pending >= 0) envelope.Add((byte)(pending << 4));

        // The placeholder reserves room that is usually much larger than the signature, so the
        // bytes pdfium reports are the envelope's zero padded out to the gap.
        if (envelope.Count > contents.Length && envelope.Skip(contents.Length).All(static b => b == 0))
            envelope = envelope.Take(contents.Length).ToList();

        return envelope.Count == contents.Length && envelope.SequenceEqual(contents);
    }

    /// Matches the certificate's digest against every certificate-hash signed attribute the
    /// signature carries (ESS <c>signing-certificate-v2</c> and the SHA-1
    /// <c>signing-certificate</c>).
    public static bool NamesCertificate(SignerInfo signer, X509Certificate2? certificate)
    {
        foreach (var attribute in signer.SignedAttributes)
        {
            var v2 = attribute.Oid.Value == "1.2.840.113549.1.9.16.2.47";
            if (!v2 && attribute.Oid.Value != "1.2.840.113549.1.9.16.2.12") continue;
            // A certificate-hash attribute with no certificate to compare, or with no value,
            // counts as a mismatch.
            if (certificate is null || attribute.Values.Count == 0) return false;
            try
            {
                // The three reads descend from the attribute value into its list of certificate
                // IDs and then into the first ID, so only that first entry is compared.
                var sequence = new AsnReader(attribute.Values[0].RawData, AsnEncodingRules.DER)
                    .ReadSequence()
                    .ReadSequence()
                    .ReadSequence();
                // The v2 attribute defaults to SHA-256 when its optional algorithm identifier is
                // absent; the older attribute always uses SHA-1.
                var algorithm = v2 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;
                if (v2 && sequence.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    algorithm = sequence.ReadSequence().ReadObjectIdentifier() switch
                    {
                        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
                        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
                        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
                        "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
                        _ => default,
                    };
                    // An algorithm outside the four listed makes the check fail rather than fall
                    // back to SHA-256.
                    if (algorithm == default) return false;
                }
                var digest = sequence.ReadOctetString();
                var computed = algorithm.Name switch
                {
                    "SHA384" => SHA384.HashData(certificate.RawData),
                    "SHA512" => SHA512.HashData(certificate.RawData),
                    "SHA1" => SHA1.HashData(certificate.RawData),
                    _ => SHA256.HashData(certificate.RawData),
                };
                if (!digest.AsSpan().SequenceEqual(computed)) return false;
            }
            catch (AsnContentException)
            {
                return false;
            }
        }

        // A signer with no certificate-hash attributes passes, and so does one whose attributes
        // all match.
        return true;
    }

    /// A PDF date string is <c>D:YYYYMMDDHHmmSS±HH'mm'</c>. The prefix is optional, the first
    /// fourteen digits are required and the zone defaults to UTC.
    public static DateTimeOffset? ParseDate(string text)
    {
        var body = text.StartsWith("D:", StringComparison.Ordinal) ? text[2..] : text;
        // Fewer than fourteen characters after the optional prefix, or digits that do not form a
        // valid date and time, give null.
        if (body.Length < 14
            || !DateTime.TryParseExact(body[..14], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var whenLocal))
            return null;

        var zone = body[14..];
        var offset = TimeSpan.Zero;
        // A zone of "+05'30'" splits into 05 and 30 for an offset of +5:30, and "-08'" gives
        // -8:00; an empty zone or a "Z" keeps the zero offset.
        if (zone.Length > 0 && zone[0] is '+' or '-')
        {
            var parts = zone[1..].Split('\'', StringSplitOptions.RemoveEmptyEntries);
            var hours = parts.Length > 0 && int.TryParse(parts[0], out var h) ? h : 0;
            var minutes = parts.Length > 1 && int.TryParse(parts[1], out var m) ? m : 0;
            offset = new TimeSpan(hours, minutes, 0) * (zone[0] == '-' ? -1 : 1);
        }

        return new DateTimeOffset(whenLocal, offset);
    }

    /// <summary>
    /// Holds the values copied out of pdfium so that verification no longer needs the native
    /// signature handle.
    /// </summary>
    private sealed record Found(int Index, byte[] Contents, long[] Ranges, string SubFilter, string Reason,
        string Time, SignatureInfo.CertificationLevel? Certification);
}
