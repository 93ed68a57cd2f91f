/*
 * Reads, edits and writes PDF files by path: counts pages, deletes, rotates and extracts pages,
 * merges several files, and splits a file into single pages. Methods that open their source with a
 * password pass it to KeepProtection, so the output is encrypted with that same password. Merge
 * opens its sources without a password and writes an unprotected result. Every method throws for
 * an out-of-range index before saving, so no output file is written in that case.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Zusammenführen, Dokument teilen und Seiten löschen/drehen/extrahieren.
/// Die Markierungs-Erkennung/Entfernung steckt in <see cref="PdfPageMarkService"/>.
/// </summary>
public sealed class PdfPageService
{
    #region Lesen

    public int GetPageCount(string path, string? password = null)
    {
        using PdfDocument document = Open(path, PdfDocumentOpenMode.Import, password);
        return document.PageCount;
    }

    #endregion

    #region Seiten löschen

    /// <summary>Löscht die angegebenen Seiten. Indizes nullbasiert.</summary>
    public void DeletePages(string sourcePath, IEnumerable<int> pageIndices, string targetPath, string? password = null)
    {
        using PdfDocument document = Open(sourcePath, PdfDocumentOpenMode.Modify, password);
        // Deleting distinct indices from highest to lowest keeps the remaining lower indices
        // valid. For {1, 3}, page 3 goes first and page 1 is still page 1. Every index is still
        // checked against the shrinking count.
        foreach (int index in pageIndices.Distinct().OrderByDescending(i => i))
        {
            if (index < 0 || index >= document.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndices), Loc.F($"Seite {index} existiert nicht."));
            document.Pages.RemoveAt(index);
        }
        KeepProtection(document, password);
        document.Save(targetPath);
    }

    #endregion

    #region Seite drehen

    /// <summary>Dreht eine Seite um 0/90/180/270 Grad im Uhrzeigersinn.</summary>
    public void RotatePage(string sourcePath, int pageIndex, int degreesClockwise, string targetPath, string? password = null)
        => RotatePages(sourcePath, new[] { pageIndex }, degreesClockwise, targetPath, password);

    /// <summary>Dreht mehrere Seiten derselben Richtung in einem Durchlauf.</summary>
    public void RotatePages(string sourcePath, IReadOnlyList<int> pageIndices, int degreesClockwise, string targetPath, string? password = null)
    {
        // Only multiples of 90 pass.
        if (degreesClockwise % 90 != 0)
            throw new ArgumentException(Loc.T("Drehung muss ein Vielfaches von 90° sein."), nameof(degreesClockwise));
        using PdfDocument document = Open(sourcePath, PdfDocumentOpenMode.Modify, password);
        foreach (int index in pageIndices)
        {
            if (index < 0 || index >= document.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndices), Loc.F($"Seite {index} existiert nicht."));
            PdfPage page = document.Pages[index];
            // The new angle is added to the existing /Rotate value and wrapped at 360. For
            // example, 270 + 180 gives 90. An index listed twice is rotated twice.
            page.Rotate = (page.Rotate + degreesClockwise) % 360;
        }
        KeepProtection(document, password);
        document.Save(targetPath);
    }

    #endregion

    #region Seiten extrahieren

    /// <summary>
    /// Pages are copied in the order given, and an index listed twice appears twice. The source is
    /// opened in Import mode so its pages can be added to another document.
    /// </summary>
    public void ExtractPages(string sourcePath, IReadOnlyList<int> pageIndices, string targetPath, string? password = null)
    {
        using PdfDocument source = Open(sourcePath, PdfDocumentOpenMode.Import, password);
        using var target = new PdfDocument();
        foreach (int index in pageIndices)
        {
            if (index < 0 || index >= source.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndices), Loc.F($"Seite {index} existiert nicht."));
            target.AddPage(source.Pages[index]);
        }
        KeepProtection(target, password);
        target.Save(targetPath);
    }

    #endregion

    #region Zusammenführen / Teilen

    /// <summary>
    /// Appends every page of every source in list order.
    /// </summary>
    public void Merge(IReadOnlyList<string> sourcePaths, string targetPath)
    {
        using var target = new PdfDocument();
        foreach (string source in sourcePaths)
        {
            using PdfDocument doc = Open(source, PdfDocumentOpenMode.Import, null);
            for (int i = 0; i < doc.PageCount; i++)
                target.AddPage(doc.Pages[i]);
        }
        target.Save(targetPath);
    }

    /// <summary>
    /// Writes base_1.pdf, base_2.pdf and so on, with numbers counted from 1, into the target
    /// directory. Returns the paths in page order.
    /// </summary>
    public IReadOnlyList<string> SplitToSinglePages(string sourcePath, string targetDirectory, string? password = null)
    {
        using PdfDocument source = Open(sourcePath, PdfDocumentOpenMode.Import, password);
        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        var results = new List<string>();
        for (int i = 0; i < source.PageCount; i++)
        {
            using var target = new PdfDocument();
            target.AddPage(source.Pages[i]);
            KeepProtection(target, password);
            string path = Path.Combine(targetDirectory, $"{baseName}_{i + 1}.pdf");
            target.Save(path);
            results.Add(path);
        }
        return results;
    }

    #endregion

    #region intern

    /// <summary>
    /// Die neu geschriebene Datei bekommt keine Verschlüsselung geerbt – ohne diesen
    /// Schritt würde aus einem geschützten Dokument ein offenes.
    /// </summary>
    static void KeepProtection(PdfDocument doc, string? password)
    {
        // Without a password the output stays unencrypted. With one, it is used as both user and
        // owner password under V5 encryption.
        if (password is null) return;
        doc.SecurityHandler.SetEncryptionToV5(true);
        doc.SecuritySettings.UserPassword = password;
        doc.SecuritySettings.OwnerPassword = password;
    }

    /// <summary>
    /// The overload without a password is used when none was given.
    /// </summary>
    static PdfDocument Open(string path, PdfDocumentOpenMode mode, string? password) =>
        password is null
            ? PdfReader.Open(path, mode)
            : PdfReader.Open(path, password, mode);

    #endregion
}
