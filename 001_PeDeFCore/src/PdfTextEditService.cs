using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Überdeckt markierte Textbereiche mit einer Hintergrundfläche und schreibt
/// optional einen Ersatztext darüber.
/// </summary>
public sealed class PdfTextEditService
{
    public byte[] ApplyTextEdits(byte[] source, IReadOnlyDictionary<int, IReadOnlyList<TextEditMark>> editsByPage)
    {
        // The source array is only read. Changes exist only in the returned copy.
        using var input = new MemoryStream(source, writable: false);
        using PdfDocument document = PdfReader.Open(input, PdfDocumentOpenMode.Modify);

        // Every page index is checked before any drawing, so an invalid key throws and leaves no
        // page half edited.
        foreach (var pageIndex in editsByPage.Keys)
        {
            if (pageIndex < 0 || pageIndex >= document.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(editsByPage),
                    Loc.F($"Seite {pageIndex} existiert nicht (Dokument hat {document.PageCount} Seiten)."));
            }
        }

        foreach (var (pageIndex, marks) in editsByPage)
        {
            // Pages with an empty list get no graphics context and stay unchanged.
            if (marks.Count == 0)
                continue;

            PdfPage page = document.Pages[pageIndex];
            var space = PageSpace.Of(page);

            // Append draws over the existing page content, here in points of the page as shown (top
            // left, turned with /Rotate), in which the normalized marks are measured.
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            gfx.MultiplyTransform(space.ToGraphics(page.Height.Point));
            foreach (var mark in marks)
            {
                // Normierte Koordinaten (0..1 der angezeigten Seite, Ursprung oben links) in Punkte
                // der angezeigten Seite umrechnen.
                var rect = new XRect(
                    Math.Clamp(mark.X, 0d, 1d) * space.VisualWidth,
                    Math.Clamp(mark.Y, 0d, 1d) * space.VisualHeight,
                    Math.Clamp(mark.Width, 0d, 1d) * space.VisualWidth,
                    Math.Clamp(mark.Height, 0d, 1d) * space.VisualHeight);

                // Etwas größer abdecken, damit keine Reste des alten Textes stehen bleiben.
                var cover = new XRect(rect.X - 1d, rect.Y - 1d, rect.Width + 2d, rect.Height + 2d);
                // The cover reaches 1 pt past each edge and can extend slightly beyond the page.
                gfx.DrawRectangle(new XSolidBrush(ParseColor(mark.BackgroundHex, XColors.White)), cover);

                if (!string.IsNullOrEmpty(mark.NewText))
                {
                    // The new text runs like the old letters under the mark as shown: the frame is
                    // turned about the box so that its line starts where the old one started, and the
                    // box's width lies along the line.
                    int turn = new PdfTextService().TurnIn(source, pageIndex, mark.X, mark.Y, mark.Width, mark.Height);
                    var state = gfx.Save();
                    gfx.TranslateTransform(turn is 90 or 180 ? rect.Right : rect.Left, turn is 180 or 270 ? rect.Bottom : rect.Top);
                    gfx.RotateTransform(turn);
                    var box = turn is 90 or 270 ? new XRect(0, 0, rect.Height, rect.Width) : new XRect(0, 0, rect.Width, rect.Height);
                    // Without an explicit size the text fills 80% of the box height, at least 6
                    // pt. For example, a 20 pt high box gives 16 pt.
                    double fontSize = mark.FontSize > 0d ? mark.FontSize : Math.Max(6d, box.Height * 0.8);
                    var font = new XFont("LiberationSans", fontSize);
                    var brush = new XSolidBrush(ParseColor(mark.TextHex, XColors.Black));
                    gfx.DrawString(mark.NewText, font, brush, box, new XStringFormat
                    {
                        Alignment = XStringAlignment.Near,
                        LineAlignment = XLineAlignment.Center
                    });
                    gfx.Restore(state);
                }
            }
        }

        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }

    private static XColor ParseColor(string hex, XColor fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;

        // TrimStart drops every leading '#', so "##FF0000" still parses.
        string digits = hex.TrimStart('#');
        // Only six hex digits are accepted. Three- or eight-digit forms use the fallback, and
        // alpha is always opaque.
        if (digits.Length == 6
            && int.TryParse(digits.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int red)
            && int.TryParse(digits.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int green)
            && int.TryParse(digits.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int blue))
        {
            return XColor.FromArgb(255, red, green, blue);
        }

        return fallback;
    }
}

/// <summary>Ein Suchtreffer mit Seite und Lage.</summary>
public readonly record struct TextMatch(
    int PageIndex,
    double X,
    double Y,
    double Width,
    double Height,
    string Text);

/// <summary>Eine Textstelle zum Überdecken, normiert (0..1, Ursprung oben links), mit optionalem Ersatztext.</summary>
public readonly record struct TextEditMark(
    double X,
    double Y,
    double Width,
    double Height,
    string? NewText,
    double FontSize,
    string TextHex,
    string BackgroundHex);
