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
    /// Each run writes into its own GUID-named subfolder of workDirectory, so parallel conversions
    /// of files with the same name do not collide. The result is then moved onto target.
    /// </summary>
    private static async Task ViaOfficeAsync(string input, string format, string filter,
        string target, string workDirectory)
    {
        // Throws when the office suite is not found, before any file is touched.
        var converter = new OfficeConversionService();
        if (!converter.IsAvailable)
            throw new InvalidOperationException(Loc.T("Dafür wird LibreOffice benötigt (nicht gefunden)."));

        var produced = await converter.ConvertAsync(input, format,
            Path.Combine(workDirectory, Guid.NewGuid().ToString("N")), filter);
        // overwrite: true replaces a file already at target.
        File.Move(produced, target, overwrite: true);
    }
}
