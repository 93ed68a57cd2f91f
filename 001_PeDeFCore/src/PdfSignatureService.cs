using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace PeDeF.Core;

/// <param name="ReplaceField">Fully qualified name of an existing empty signature field that is
/// removed before the signature adds its own widget.</param>
public sealed record SignatureInfo(
    string? Reason = null,
    string? Location = null,
    string? ContactInfo = null,
    int PageIndex = 0,
    (double x, double y, double width, double height)? Area = null,
    string? ReplaceField = null);

/// <summary>Digital signatures over PDFsharp's default signer and a signature-field placer
/// working through the PDF object graph.</summary>
public static class PdfSignatureService
{
    /// <summary>
    /// Placeholder names take this prefix plus the lowest unused number, so "Signatur 1", "Signatur
    /// 2" and so on.
    /// </summary>
    private const string FieldPrefix = "Signatur ";

    /// <summary>Applies a digital signature with its own widget at the info's position.</summary>
    public static byte[] Sign(byte[] pdf, byte[] pfx, string? pfxPassword, SignatureInfo info,
        string? openPassword = null, PdfProtection? protection = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(pfx);

        // The certificate is disposed when Sign returns, after the document has been saved with
        // it.
        using var certificate = LoadCertificate(pfx, pfxPassword);
        if (!certificate.HasPrivateKey)
            throw new InvalidOperationException(Loc.T("Das Zertifikat enthält keinen privaten Schlüssel – Signieren ist damit nicht möglich."));

        using var source = new MemoryStream(pdf, writable: false);
        using var document = openPassword is null
            ? PdfReader.Open(source, PdfDocumentOpenMode.Modify)
            : PdfReader.Open(source, openPassword, PdfDocumentOpenMode.Modify);

        // An out-of-range page index is clamped rather than rejected, so -3 signs page 0 and 99 on
        // a five-page file signs page 4; an empty page count still yields index 0.
        var pageIndex = Math.Clamp(info.PageIndex, 0, Math.Max(0, document.PageCount - 1));
        var page = document.Pages[pageIndex];
        // Signature flow: the empty, unsigned field is recognised (by its fully qualified
        // name) and removed first – keyed on the exact name, not on coordinates.
        if (info.ReplaceField is not null)
            RemoveEmptySignatureField(document, page, info.ReplaceField);
        // Only SHA-256 is used as the message digest for the signature.
        var signer = new PdfSharpDefaultSigner(certificate, PdfMessageDigestType.SHA256);

        var options = new DigitalSignatureOptions
        {
            ContactInfo = info.ContactInfo ?? string.Empty,
            Location = info.Location ?? string.Empty,
            Reason = info.Reason ?? string.Empty,
            AppName = "PeDeF",
            PageIndex = pageIndex,
            Rectangle = SignatureRectangle(page, info.Area),
        };

        // Encrypt before signing: the ByteRange signs the final, protected bytes.
        protection?.ApplyTo(document);
        // The handler only registers the signature here; the bytes are signed when the document is
        // saved below.
        DigitalSignatureHandler.ForDocument(document, signer, options);

        using var output = new MemoryStream();
        // The output stream stays open so ToArray can read it after the save.
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>Common name of a PFX's certificate – to confirm in the UI before signing.</summary>
    public static string DescribeCertificate(byte[] pfx, string? pfxPassword)
    {
        using var certificate = LoadCertificate(pfx, pfxPassword);
        // Without a usable simple name, the full subject distinguished name is returned instead.
        var simple = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        return string.IsNullOrWhiteSpace(simple) ? certificate.Subject : simple;
    }

    /// <summary>Loads a PKCS#12 bundle with an exportable key; on Windows the key is kept
    /// only in memory.</summary>
    private static X509Certificate2 LoadCertificate(byte[] pfx, string? pfxPassword)
    {
        try
        {
            // Outside Windows the default key set is used, since the ephemeral flag applies only
            // to Windows here.
            var storage = (OperatingSystem.IsWindows()
                              ? X509KeyStorageFlags.EphemeralKeySet
                              : X509KeyStorageFlags.DefaultKeySet)
                          | X509KeyStorageFlags.Exportable;
            return X509CertificateLoader.LoadPkcs12(pfx, pfxPassword, storage);
        }
        catch (Exception ex)
        {
            // Any loader failure, such as a wrong password or a malformed bundle, becomes one
            // message; the cause stays available as the inner exception.
            throw new InvalidOperationException(
                Loc.T("Zertifikat konnte nicht geladen werden – Datei oder Passwort prüfen."), ex);
        }
    }

    /// <summary>Places a genuine signature-field placeholder at a drawn rectangle: a widget
    /// annotation with an AcroForm field (/FT /Sig) and a printable appearance stream – the
    /// "Hier signieren" box. <see cref="Sign"/> removes such a field by name before adding
    /// its own widget.</summary>
    public static byte[] AddSignatureField(byte[] pdf, int pageIndex, double x, double y,
        double width, double height)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var source = new MemoryStream(pdf, writable: false);
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        // Unlike Sign, this method rejects a bad page index instead of clamping it.
        if (pageIndex < 0 || pageIndex >= document.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex), Loc.F($"Seite {pageIndex} existiert nicht."));

        var page = document.Pages[pageIndex];
        // The caller's coordinates are converted into the page's user space before measuring, so
        // the size check below works in points.
        var (left, top, right, bottom) = PageSpace.Of(page).ToUserRect(x, y, width, height);
        var w = right - left;
        var h = bottom - top;
        // Below 20 by 10 points the box and its label cannot be drawn legibly.
        if (w < 20 || h < 10) throw new ArgumentException(Loc.T("Das Signaturfeld ist zu klein."));

        var catalog = document.Internals.Catalog;
        // The form dictionary and its arrays are created on demand when the document has none, and
        // each may be stored directly or through a reference.
        var acroForm = Deref(catalog.Elements["/AcroForm"]) ?? NewChild(document, catalog, "/AcroForm");
        var fields = DerefArray(acroForm.Elements["/Fields"]) ?? NewArray(document, acroForm, "/Fields");
        var annots = DerefArray(page.Elements["/Annots"]) ?? NewArray(document, page, "/Annots");

        // Names are compared ordinally, so a field named "signatur 1" does not block "Signatur 1".
        var existing = fields.Elements.Select(Deref).OfType<PdfDictionary>()
            .Select(f => f.Elements.GetString("/T")).ToHashSet(StringComparer.Ordinal);
        var index = 1;
        while (existing.Contains(FieldPrefix + index)) index++;

        var field = new PdfDictionary(document);
        // The widget is registered as an indirect object so that the page annotations and the form
        // field list can share one reference.
        document.Internals.AddObject(field);
        field.Elements.SetName("/Type", "/Annot");
        field.Elements.SetName("/Subtype", "/Widget");
        field.Elements.SetName("/FT", "/Sig");
        field.Elements["/T"] = new PdfString(FieldPrefix + index);
        // The value 4 is the Print flag, so the box appears on paper as well as on screen.
        field.Elements.SetInteger("/F", 4);
        // The field rectangle uses the converted user-space corners, not the caller's raw values.
        field.Elements["/Rect"] = new PdfRectangle(new XPoint(left, top), new XPoint(right, bottom));
        field.Elements["/P"] = page.Reference;

        // A dashed, lightly filled box with a label.
        var appearance = AppearanceBuilder.Build(document, w, h, gfx =>
        {
            var blue = XColor.FromArgb(255, 0x25, 0x63, 0xEB);
            gfx.DrawRectangle(new XPen(blue, 1) { DashStyle = XDashStyle.Dash },
                new XSolidBrush(XColor.FromArgb(0x18, 0x25, 0x63, 0xEB)), 0.5, 0.5, w - 1, h - 1);
            // The font size follows the box height, 30 percent of it, kept between 7 and 14
            // points; a 40-point box gets 12.
            gfx.DrawString(Loc.T("Hier signieren"), new XFont("LiberationSans", Math.Clamp(h * 0.3, 7, 14)),
                new XSolidBrush(blue), new XRect(0, 0, w, h), XStringFormats.Center);
        });
        var appearances = new PdfDictionary(document);
        appearances.Elements["/N"] = appearance.Reference;
        field.Elements["/AP"] = appearances;

        // The same reference goes into both arrays; the field counts as a widget on the page and
        // as a form field.
        annots.Elements.Add(field.Reference);
        fields.Elements.Add(field.Reference);

        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>Removes the exact placeholder field, identified by its fully qualified name, from
    /// both the page annotations and the AcroForm tree – key based, never coordinate scans.</summary>
    private static void RemoveEmptySignatureField(PdfDocument document, PdfPage page, string fieldName)
    {
        // A field that already has a value in /V is signed and is never removed, even when its
        // name matches.
        bool IsPlaceholder(PdfItem item)
        {
            var dictionary = Deref(item);
            return dictionary is not null
                && dictionary.Elements.GetName("/FT") == "/Sig"
                && !dictionary.Elements.ContainsKey("/V")
                && dictionary.Elements.GetString("/T") == fieldName;
        }

        var acroForm = Deref(document.Internals.Catalog.Elements["/AcroForm"]);
        foreach (var array in new[] { DerefArray(page.Elements["/Annots"]),
                     acroForm is not null ? DerefArray(acroForm.Elements["/Fields"]) : null })
        {
            if (array is null) continue;
            // The loop counts down so that RemoveAt does not shift elements that have not been
            // checked yet.
            for (var i = array.Elements.Count - 1; i >= 0; i--)
                if (IsPlaceholder(array.Elements[i])) array.Elements.RemoveAt(i);
        }
    }

    private static PdfDictionary? Deref(PdfItem? item) => item is PdfReference r ? r.Value as PdfDictionary : item as PdfDictionary;
    private static PdfArray? DerefArray(PdfItem? item) => item is PdfReference r ? r.Value as PdfArray : item as PdfArray;

    private static PdfDictionary NewChild(PdfDocument document, PdfDictionary parent, string key)
    {
        var child = new PdfDictionary(document);
        parent.Elements[key] = child;
        return child;
    }

    private static PdfArray NewArray(PdfDocument document, PdfDictionary parent, string key)
    {
        var array = new PdfArray(document);
        parent.Elements[key] = array;
        return array;
    }

    /// <summary>The chosen rectangle, or without one a small fallback near the page edge –
    /// signing never fails over placement.</summary>
    private static XRect SignatureRectangle(PdfPage page, (double x, double y, double width, double height)? area)
    {
        if (area is { } a)
        {
            var (l, t, r, b) = PageSpace.Of(page).ToUserRect(a.x, a.y, a.width, a.height);
            // Each side is at least one point, so a degenerate area still produces a valid
            // rectangle.
            return new XRect(l, t, Math.Max(1, r - l), Math.Max(1, b - t));
        }
        // The fallback sits 36 points from the corner and is capped at 200 by 50, and at page size
        // minus 72; on a 100-point-wide page it is 28 wide.
        var width = Math.Min(200, page.Width.Point - 72);
        var height = Math.Min(50, page.Height.Point - 72);
        return new XRect(36, 36, Math.Max(1, width), Math.Max(1, height));
    }
}
