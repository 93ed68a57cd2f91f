/*
 * Holds six permission flags for a protected PDF, all granted by default, and reads them back from
 * an opened document's security settings.
 */
using PdfSharp.Pdf;

namespace PeDeF.Core;

/// <summary>
/// Berechtigungen für ein geschütztes PDF (alle dürfen standardmäßig).
/// </summary>
public sealed record PdfPermissions(
    bool Print = true,
    bool Copy = true,
    bool Modify = true,
    bool Annotate = true,
    bool FillForms = true,
    bool Assemble = true)
{
    public static PdfPermissions All { get; } = new();

    internal static PdfPermissions Of(PdfDocument doc)
    {
        // Copy is read from PermitExtractContent, and only PermitPrint feeds Print; the
        // full-quality print flag is not read.
        var s = doc.SecuritySettings;
        return new PdfPermissions(s.PermitPrint, s.PermitExtractContent, s.PermitModifyDocument,
            s.PermitAnnotations, s.PermitFormsFill, s.PermitAssembleDocument);
    }
}
