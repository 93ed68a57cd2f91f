/*
 * Checks the digital signatures in a PDF's AcroForm field tree. Verify opens the file and hands
 * /Fields to Collect. Collect walks fields and their /Kids and passes each signed value dictionary
 * to Check. Check rebuilds the signed bytes from the two /ByteRange segments and decodes the CMS
 * blob stored in the gap between them. It then verifies the signature against those bytes, while
 * Trust separately builds a certificate chain that serves only as a hint. Expected parse and
 * crypto errors are caught, and such a signature is reported with IntegrityOk false.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

public sealed record SignatureCheck(
    string Signer,
    string? Issuer,
    DateTimeOffset? SignedAt,
    string? Reason,
    string? Location,
    bool IntegrityOk,
    bool CoversWholeDocument,
    bool CertificateTrusted,
    string CertificateStatus)
{
    /// <summary>Intact and covering the whole document. Certificate trust is a separate hint.</summary>
    public bool Valid => IntegrityOk && CoversWholeDocument;
}

/// <summary>Prüft die digitalen Signaturen eines PDFs: Unversehrtheit, Umfang und Zertifikat.</summary>
public static class PdfSignatureVerifier
{
    /// <summary>Eine Prüfung je Signaturfeld mit Wert, in der Reihenfolge des Dokuments.</summary>
    public static IReadOnlyList<SignatureCheck> Verify(byte[] pdf)
    {
        var checks = new List<SignatureCheck>();
        PdfDocument document;
        // A file that cannot be opened without its password shows no signatures.
        try { document = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Import); }
        catch (Exception ex) when (ex is PdfReaderException or InvalidOperationException) { return checks; }
        using (document)
        {
            // Without an /AcroForm dictionary there are no signature fields, so the list comes
            // back empty.
            if (document.Internals.Catalog.Elements.GetDictionary("/AcroForm") is not { } form) return checks;
            Collect(form.Elements.GetArray("/Fields"), pdf, checks, 0);
        }
        return checks;
    }

    private static void Collect(PdfArray? fields, byte[] pdf, List<SignatureCheck> checks, int depth)
    {
        // The depth cap ends recursion on deeply nested or self-referencing /Kids arrays.
        if (fields is null || depth > 64) return;
        foreach (var item in fields.Elements)
        {
            var field = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
            if (field is null) continue;
            // Only signed fields carry a /V dictionary with /ByteRange, so empty placeholders are
            // skipped, but their kids are still searched.
            if (field.Elements.GetDictionary("/V") is { } value && value.Elements.ContainsKey("/ByteRange"))
                checks.Add(Check(value, pdf));
            Collect(field.Elements.GetArray("/Kids"), pdf, checks, depth + 1);
        }
    }

    private static SignatureCheck Check(PdfDictionary value, byte[] pdf)
    {
        string? reason = NullIfEmpty(value.Elements.GetString("/Reason"));
        string? location = NullIfEmpty(value.Elements.GetString("/Location"));
        DateTimeOffset? written = value.Elements.ContainsKey("/M") ? value.Elements.GetDateTime("/M", default) : null;
        var range = value.Elements.GetArray("/ByteRange");
        // A /ByteRange with anything other than four entries becomes all zeros.
        long[] r = range is { Elements.Count: 4 }
            ? Enumerable.Range(0, 4).Select(i => (long)range.Elements.GetInteger(i)).ToArray()
            : [0, 0, 0, 0];
        // Example: [0, 1000, 9000, 500] in a 9500-byte file passes, because 9000 >= 1000 and 9000
        // + 500 <= 9500. It is also whole, since it starts at 0 and ends at the file length; bytes
        // appended after signing would leave whole false.
        bool rangeOk = r[0] >= 0 && r[1] >= 0 && r[2] >= r[0] + r[1] && r[3] >= 0 && r[2] + r[3] <= pdf.Length;
        bool whole = rangeOk && r[0] == 0 && r[2] + r[3] == pdf.Length;

        string signer = Loc.T("Unbekannt");
        string? issuer = null;
        DateTimeOffset? signedAt = written;
        bool integrity = false, trusted = false;
        string status = Loc.T("Die Signatur konnte nicht gelesen werden.");
        try
        {
            // Throwing here reuses the outer catch, so the defaults set above are returned.
            if (!rangeOk) throw new CryptographicException();
            // /Contents is the hex string in the gap between the two signed parts.
            var hex = System.Text.Encoding.ASCII.GetString(pdf, (int)(r[0] + r[1]), (int)(r[2] - r[0] - r[1]))
                .Trim().TrimStart('<').TrimEnd('>');
            byte[] encoded = Convert.FromHexString(hex);
            // The placeholder is padded with zeros after the DER value.
            AsnDecoder.ReadEncodedValue(encoded, AsnEncodingRules.BER, out _, out _, out int length);
            // The signed content is the two segments joined, e.g. 1000 + 500 = 1500 bytes with the
            // /Contents gap cut out.
            byte[] content = new byte[r[1] + r[3]];
            Array.Copy(pdf, r[0], content, 0, r[1]);
            Array.Copy(pdf, r[2], content, r[1], r[3]);

            // The signature is detached because the PDF content is supplied separately rather than
            // embedded in the CMS.
            var cms = new SignedCms(new ContentInfo(content), detached: true);
            cms.Decode(encoded.AsSpan(0, length));
            // Only the first signer of the CMS is evaluated.
            var info = cms.SignerInfos[0];
            if (info.Certificate is { } certificate)
            {
                signer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                issuer = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
                (trusted, status) = Trust(certificate, cms.Certificates);
            }
            // A signed signing-time attribute, when present, replaces the /M date taken from the
            // dictionary.
            foreach (var attribute in info.SignedAttributes)
                if (attribute.Values.Count > 0 && attribute.Values[0] is Pkcs9SigningTime time)
                    signedAt = new DateTimeOffset(time.SigningTime.ToUniversalTime(), TimeSpan.Zero);
            try
            {
                // Only the cryptographic signature is checked here; certificate validity is judged
                // by Trust instead.
                cms.CheckSignature(verifySignatureOnly: true);
                integrity = true;
            }
            catch (CryptographicException) { }
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or AsnContentException or ArgumentException) { }
        return new SignatureCheck(signer, issuer, signedAt, reason, location, integrity, whole, trusted, status);
    }

    private static (bool Trusted, string Status) Trust(X509Certificate2 certificate, X509Certificate2Collection extra)
    {
        using var chain = new X509Chain();
        // Revocation is not checked. Certificates embedded in the CMS are added to ExtraStore so
        // intermediates can complete the chain.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.ExtraStore.AddRange(extra);
        if (chain.Build(certificate)) return (true, Loc.T("Das Zertifikat ist vertrauenswürdig."));
        // A certificate whose raw subject and issuer names match is reported as self-signed.
        if (certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData))
            return (false, Loc.T("Selbst signiertes Zertifikat – der Unterzeichner ist nicht bestätigt."));
        // The distinct, non-empty chain status texts are joined with "; " to form the message.
        var reasons = chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => s.Length > 0).Distinct();
        return (false, Loc.F($"Das Zertifikat ist nicht vertrauenswürdig: {string.Join("; ", reasons)}"));
    }

    private static string? NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;
}
