using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// PDF-Schutz mit PDFsharp (SetEncryptionToV5(true)).
/// </summary>
public sealed class PdfSecurityService
{
    /// <summary>
    /// The owner password falls back to the user password when none is given.
    /// </summary>
    public void Encrypt(string sourcePath, string userPassword, string targetPath, string? ownerPassword = null)
    {
        if (string.IsNullOrEmpty(userPassword))
            throw new ArgumentException(Loc.T("Passwort darf nicht leer sein."), nameof(userPassword));

        using var doc = PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify);
        doc.SecurityHandler.SetEncryptionToV5(true);
        doc.SecuritySettings.UserPassword = userPassword;
        doc.SecuritySettings.OwnerPassword = ownerPassword ?? userPassword;
        doc.Save(targetPath);
    }

    public void RemovePassword(string sourcePath, string password, string targetPath)
    {
        using var doc = PdfReader.Open(sourcePath, password, PdfDocumentOpenMode.Modify);
        // The document is opened with the password above; saving then writes it without
        // encryption.
        doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
        doc.Save(targetPath);
    }

    /// <summary>
    /// Detects protection without knowing the password: the password callback runs only for
    /// protected files.
    /// </summary>
    public bool IsEncrypted(string path)
    {
        var encrypted = false;
        try
        {
            // Aborting in the callback makes opening fail; that exception is swallowed because the
            // flag already holds the answer. Any other failure (missing, unreadable or corrupt
            // file) reaches the caller.
            using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import,
                new PdfPasswordProvider(args => { encrypted = true; args.Abort = true; }));
        }
        catch when (encrypted)
        {
        }
        return encrypted;
    }
}
