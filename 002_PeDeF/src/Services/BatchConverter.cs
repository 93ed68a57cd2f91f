/*
 * Turns one input file into one target format. Images become a PDF, a PDF to PDF is a plain copy,
 * and text and page images come from the PDF services; everything else goes through
 * OfficeConversionService. Each call gets its own uniquely named temp work directory, which the
 * finally block deletes whether the conversion succeeds or throws. Office conversions write into a
 * fresh subfolder of that directory first and are then moved to the final output path, replacing
 * any file already there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PeDeF.Core;

namespace PeDeF.Services;

/// <summary>
/// Umwandlung von Dokumenten im Stapelbetrieb.
/// </summary>
internal static class BatchConverter
{
    /// <summary>Alle unterstützten Ziele mit Beschriftung und Zielformat.</summary>
    public static readonly (string Label, string Target)[] Targets =
    [
        ("PDF → Word (.docx)", "docx"),
        ("PDF → PowerPoint (.pptx)", "pptx"),
        ("PDF → HTML", "html"),
        ("PDF → RTF", "rtf"),
        ("PDF → Text (.txt)", "txt"),
        ("PDF → XML", "xml"),
        (Loc.T("PDF → PNG (je Seite)"), "png"),
        (Loc.T("PDF → JPEG (je Seite)"), "jpg"),
        (Loc.T("Word, Excel, PowerPoint, Bilder → PDF"), "pdf")
    ];

    /// <summary>
    /// Dateiendungen, die als Bild gelten.
    /// </summary>
    private static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>
    /// Wandelt eine Datei in das Ziel um (<see cref="Targets"/>) und legt das Ergebnis unter
    /// gleichem Namen in <paramref name="outputFolder"/> ab. Gibt den Pfad des Ergebnisses zurück
    /// (bei Bildern den Ordner).
    /// </summary>
    public static async Task<string> ConvertAsync(string input, string target, string outputFolder)
    {
        // The base name serves both as the output file name and as the prefix for page images,
        // e.g. "report.pdf" with target "docx" gives "report.docx" in the output folder.
        var name = Path.GetFileNameWithoutExtension(input);
        // The comparison ignores case, so ".PDF" counts as a PDF as well.
        bool isPdf = string.Equals(Path.GetExtension(input), ".pdf", StringComparison.OrdinalIgnoreCase);
        // Only the "pdf" target accepts non-PDF input; every other target is rejected here before
        // any work directory is involved.
        if (target != "pdf" && !isPdf)
            throw new InvalidOperationException(Loc.T("Dieses Ziel braucht eine PDF-Datei."));
        var output = Path.Combine(outputFolder, name + "." + target);
        // A GUID in "N" format (32 hex digits, no hyphens) keeps concurrent calls apart. The
        // directory is not created here, which is why the cleanup checks whether it exists.
        var work = Path.Combine(Path.GetTempPath(), OfficeConversionService.WorkDirPrefix + Guid.NewGuid().ToString("N"));
        try
        {
            switch (target)
            {
                // The order of the guards matters: an image extension is tested first
                // (lower-cased, so ".JPG" matches), then a PDF input, and only the rest goes to
                // the office route.
                case "pdf" when ImageExtensions.Contains(Path.GetExtension(input).ToLowerInvariant()):
                    new PdfExportService().ImagesToPdf([input], output);
                    break;
                case "pdf" when isPdf:
                    File.Copy(input, output, overwrite: true);
                    break;
                case "pdf":
                    // The office route into PDF is called without an import filter.
                    await ViaOfficeAsync(input, "pdf", null!, output, work);
                    break;
                case "png" or "jpg":
                    // Writes one image per page directly into the output folder under the base
                    // name, with 200 as the last argument. It returns early and so never reaches
                    // the single-file return below.
                    new PdfExportService().ExportPagesAsImages(File.ReadAllBytes(input), outputFolder, name,
                        target == "png" ? ImageExportFormat.Png : ImageExportFormat.Jpeg, 200);
                    return outputFolder;
                case "pptx":
                    await ViaOfficeAsync(input, "pptx:Impress MS PowerPoint 2007 XML", "impress_pdf_import", output, work);
                    break;
                case "txt":
                    // The whole PDF is read into memory, and its extracted text is written as the
                    // .txt output.
                    await File.WriteAllTextAsync(output, new PdfTextService().ExtractText(File.ReadAllBytes(input)));
                    break;
                case "html":
                    await ViaOfficeAsync(input, "html:XHTML Writer File:UTF8", "writer_pdf_import", output, work);
                    break;
                default:
                    // Covers docx, rtf, xml and any other target string, which is passed unchanged
                    // as the format, with the Writer PDF import filter.
                    await ViaOfficeAsync(input, target, "writer_pdf_import", output, work);
                    break;
            }
            return output;
        }
        finally
        {
            // This runs after success and after exceptions alike; the recursive delete also
            // removes the office intermediate files.
            if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
        }
    }

    /// <summary>
    /// Checks that the office converter is available, converts into a new GUID subfolder of the
    /// work directory, then moves the produced file onto the target path.
    /// </summary>
    private static async Task ViaOfficeAsync(string input, string format, string filter,
        string target, string workDirectory)
    {
        var converter = new OfficeConversionService();
        if (!converter.IsAvailable)
            throw new InvalidOperationException(Loc.T("Dafür wird LibreOffice benötigt (nicht gefunden)."));

        var produced = await converter.ConvertAsync(input, format,
            Path.Combine(workDirectory, Guid.NewGuid().ToString("N")), filter);
        // overwrite: true replaces an earlier result with the same name instead of failing.
        File.Move(produced, target, overwrite: true);
    }
}
