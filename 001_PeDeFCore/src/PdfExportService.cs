/*
 * Renders each page of a PDF to a numbered image file, and builds a new PDF with one A4 page per
 * input image. On export, PDFtoImage yields SkiaSharp bitmaps in page order, and each is encoded
 * as PNG or JPEG and written at once. On import, every image is decoded with SkiaSharp and
 * re-encoded as JPEG, so PDFsharp always receives the same format, then drawn scaled and centered.
 * The class keeps no state between calls.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using SkiaSharp;

namespace PeDeF.Core;

/// <summary>
/// Seiten als Bilder exportieren (PDFtoImage/SkiaSharp) und Bilder zu einem
/// PDF zusammenführen (PDFsharp).
/// </summary>
public sealed class PdfExportService
{
    private const double A4Width = 595.28;  // PDF-Punkte (1/72")
    private const double A4Height = 841.89;

    /// <summary>Eine Bilddatei pro Seite in der Auflösung
    /// <paramref name="dpi"/>. Grund-Format PNG.</summary>
    public IReadOnlyList<string> ExportPagesAsImages(byte[] pdfBytes, string targetDirectory, string baseName,
        ImageExportFormat format = ImageExportFormat.Png, int dpi = 200)
    {
        string extension = format == ImageExportFormat.Png ? "png" : "jpg";
        SKEncodedImageFormat encoding = format == ImageExportFormat.Png
            ? SKEncodedImageFormat.Png    // PNG ignoriert die Qualität
            : SKEncodedImageFormat.Jpeg;
        int quality = format == ImageExportFormat.Png ? 100 : 90;
        var files = new List<string>();
        int page = 0;
        // The page counter advances after each write, so files are named baseName_1, baseName_2
        // and so on, matching one-based page numbers.
        foreach (SKBitmap image in Conversion.ToImages(pdfBytes, options: new RenderOptions(Dpi: dpi)))
        {
            // Each bitmap is disposed right after encoding, so only one rendered page is held at a
            // time.
            using (image)
            using (SKData data = image.Encode(encoding, quality))
            {
                string file = Path.Combine(targetDirectory, $"{baseName}_{page + 1}.{extension}");
                File.WriteAllBytes(file, data.ToArray());
                files.Add(file);
            }
            page++;
        }
        return files;
    }

    /// <summary>Bilder in ein neues PDF, je Bild eine zentrierte A4-Seite.</summary>
    public void ImagesToPdf(IReadOnlyList<string> imagePaths, string targetPath)
    {
        if (imagePaths.Count == 0)
        {
            throw new ArgumentException(Loc.T("Keine Bilder angegeben."), nameof(imagePaths));
        }
        using var doc = new PdfDocument();
        foreach (string path in imagePaths)
        {
            using SKBitmap? bitmap = SKBitmap.Decode(path);
            // An unreadable image throws before Save, so no partial PDF is written.
            if (bitmap is null)
            {
                throw new InvalidOperationException(Loc.F($"Bild nicht lesbar: {Path.GetFileName(path)}"));
            }
            // Alle Formate werden einheitlich als JPEG (Qualität 92) übernommen.
            using SKData jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 92);
            using var stream = new MemoryStream(jpeg.ToArray());
            using XImage image = XImage.FromStream(stream);
            PdfPage page = doc.AddPage();
            page.Width = XUnit.FromPoint(A4Width);
            page.Height = XUnit.FromPoint(A4Height);
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            // The smaller ratio keeps the whole image on the page, and small images are scaled up
            // too. Example: a 1000×1000 bitmap gives scale 0.59528 and 595.28 pt per side, placed
            // at x 0 and y about 123.3.
            double scale = Math.Min(A4Width / bitmap.Width, A4Height / bitmap.Height);
            double width = bitmap.Width * scale;
            double height = bitmap.Height * scale;
            gfx.DrawImage(image, (A4Width - width) / 2, (A4Height - height) / 2, width, height);
        }
        doc.Save(targetPath);
    }
}

/// <summary>Das Bildformat beim Export von Seiten.</summary>
public enum ImageExportFormat { Png, Jpeg }
