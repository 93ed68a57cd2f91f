namespace PeDeF.Core;

/// <summary>
/// Extended document information for the metadata dialog's read-only "Details" tab: the
/// descriptive metadata plus PDF-level facts, read directly (no MuPDF).
/// </summary>
/// <param name="Description">The editable descriptive metadata.</param>
/// <param name="PageCount">The number of pages.</param>
/// <param name="Creator">The creating application.</param>
/// <param name="Producer">The producing application.</param>
/// <param name="Created">The creation date, or <see langword="null"/> when absent.</param>
/// <param name="Modified">The last-modification date, or <see langword="null"/> when absent.</param>
/// <param name="PdfVersion">The PDF version, e.g. <c>1.7</c>.</param>
/// <param name="Fonts">Distinct font base names used across the document.</param>
/// <param name="FirstPageWidthPt">The MediaBox width of the first page, in points.</param>
/// <param name="FirstPageHeightPt">The MediaBox height of the first page, in points.</param>
public sealed record PdfDetails(
    PdfDescription Description,
    int PageCount,
    string Creator,
    string Producer,
    DateTime? Created,
    DateTime? Modified,
    string PdfVersion,
    IReadOnlyList<string> Fonts,
    double FirstPageWidthPt,
    double FirstPageHeightPt);
