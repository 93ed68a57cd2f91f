/*
 * Describes the open password, optional permissions password and permission flags for encrypting a
 * PDF, and writes them onto a PdfDocument through ApplyTo. WithPassword uses one password for both
 * roles and grants every permission.
 */
using PdfSharp.Pdf;

namespace PeDeF.Core;

/// <summary>
/// Öffnungs- und (optional) Berechtigungs-Passwort eines geschützten PDFs.
/// </summary>
public sealed record PdfProtection(
    string OpenPassword,
    string? PermissionsPassword,
    PdfPermissions Permissions)
{
    /// <summary>Gleiches Passwort für Öffnen und Berechtigungen.</summary>
    public static PdfProtection WithPassword(string password)
        => new(password, password, PdfPermissions.All);

    /// <summary>Setzt die Verschlüsselung auf das übergebene Dokument.</summary>
    internal void ApplyTo(PdfDocument doc)
    {
        // Without a permissions password, the open password becomes the owner password. The throw
        // is reached only when both are null.
        var owner = PermissionsPassword ?? OpenPassword
                    ?? throw new InvalidOperationException(Loc.T("Schutz ohne Passwort ist nicht möglich."));
        doc.SecurityHandler.SetEncryptionToV5(true);
        var ss = doc.SecuritySettings;
        // A null or empty open password leaves UserPassword untouched, while the owner password
        // and permissions are still set.
        if (!string.IsNullOrEmpty(OpenPassword)) ss.UserPassword = OpenPassword;
        ss.OwnerPassword = owner;
        // One Print flag sets both the normal and the full-quality print permission.
        ss.PermitPrint = ss.PermitFullQualityPrint = Permissions.Print;
        ss.PermitExtractContent = Permissions.Copy;
        ss.PermitModifyDocument = Permissions.Modify;
        ss.PermitAnnotations = Permissions.Annotate;
        ss.PermitFormsFill = Permissions.FillForms;
        ss.PermitAssembleDocument = Permissions.Assemble;
    }
}
