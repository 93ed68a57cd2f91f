using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>"Burns" annotations (<see cref="Annotation"/>) into an existing PDF via
/// PDFSharp's XGraphics API.</summary>
public sealed class PdfAnnotationService
{
    /// <summary>Opens the source with the given password (if any) and keeps the
    /// document protected with it on save.</summary>
    public void BurnAnnotations(string sourcePath, IReadOnlyDictionary<int, IReadOnlyList<Annotation>> annotationsByPage,
        string targetPath, string? password = null)
    {
        using var doc = password is null
            ? PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify)
            : PdfReader.Open(sourcePath, password, PdfDocumentOpenMode.Modify);
        BurnInto(doc, annotationsByPage);
        KeepProtection(doc, password);
        doc.Save(targetPath);
    }

    /// <summary>Same burn against in-memory bytes, returning the burned document's bytes.</summary>
    public byte[] BurnAnnotations(byte[] source, IReadOnlyDictionary<int, IReadOnlyList<Annotation>> annotationsByPage)
    {
        using var input = new MemoryStream(source, writable: false);
        using var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify);
        BurnInto(doc, annotationsByPage);
        using var output = new MemoryStream();
        // closeStream false keeps the MemoryStream open so its bytes can still be read afterwards.
        doc.Save(output, closeStream: false);
        return output.ToArray();
    }

    private static void BurnInto(PdfDocument doc, IReadOnlyDictionary<int, IReadOnlyList<Annotation>> annotationsByPage)
    {
        // Pages missing from the dictionary are left unchanged.
        foreach (var (pageIndex, annotations) in annotationsByPage)
        {
            // A bad index is caught before any drawing on that page. Pages drawn earlier in the
            // loop are already changed in doc, but nothing is saved when this throws.
            if (pageIndex < 0 || pageIndex >= doc.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(annotationsByPage),
                    Loc.F($"Seite {pageIndex} existiert nicht."));
            }

            var page = doc.Pages[pageIndex];
            // Painters receive the page size in points, as PDFsharp reports it for the page.
            var pageWidth = page.Width.Point;
            var pageHeight = page.Height.Point;
            // Append draws over the existing content instead of replacing it.
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            foreach (var annotation in annotations)
            {
                AnnotationPainter.Draw(gfx, annotation, pageWidth, pageHeight);
            }
        }
    }

    /// <summary>Protects the document with the given password as both user and owner
    /// password, always with AES-256 (V5) encryption.</summary>
    private static void KeepProtection(PdfDocument doc, string? password)
    {
        // Without a password, the saved document is written without these settings.
        if (password is null)
        {
            return;
        }

        // The same password is set as user and owner password, so anyone who can open the file
        // also has full owner rights.
        doc.SecurityHandler.SetEncryptionToV5(true);
        doc.SecuritySettings.UserPassword = password;
        doc.SecuritySettings.OwnerPassword = password;
    }
}
