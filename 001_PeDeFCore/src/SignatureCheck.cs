using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Trust in the certificate is reported separately through CertificateTrusted and
/// CertificateStatus; it does not affect Valid.
/// </summary>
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
