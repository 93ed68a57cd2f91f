using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>Ändert die Seitengröße aller Seiten auf ein Zielformat.</summary>
public sealed class PdfResizeService
{
    /// <summary>Skaliert alle Seiten auf die angegebene Zielgröße (in Punkten, 1 pt = 1/72 Zoll).</summary>
    public byte[] ResizeAll(byte[] source, double widthPt, double heightPt)
    {
        // Zero, negative, NaN or infinite sizes would make the scale factor useless, so they are
        // rejected first.
        if (widthPt <= 0 || heightPt <= 0 || !double.IsFinite(widthPt) || !double.IsFinite(heightPt))
            throw new ArgumentOutOfRangeException(nameof(widthPt), Loc.T("Zielgröße muss positiv und endlich sein."));
        // A first, short-lived open counts the pages and takes their /Rotate off: PDFsharp would
        // draw a turned page upright, so each new page is turned as its source was instead.
        int pageCount = 0;
        var rotations = new List<int>();
        using (var input = new MemoryStream(source, writable: false))
        using (var doc = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
        {
            pageCount = doc.PageCount;
            foreach (var sourcePage in doc.Pages)
            {
                rotations.Add(sourcePage.Elements.GetInteger("/Rotate"));
                sourcePage.Elements.Remove("/Rotate");
            }
            using var unturned = new MemoryStream();
            doc.Save(unturned, false);
            source = unturned.ToArray();
        }
        // Die Quell-Streams der Importseiten bleiben bis nach dem Speichern offen.
        var sourceStreams = new List<MemoryStream>(pageCount);
        try
        {
            using var target = new PdfDocument();
            for (var i = 0; i < pageCount; i++)
            {
                // Each page gets its own stream over the same bytes; all of them are disposed in
                // the finally block only after saving.
                var input = new MemoryStream(source, writable: false);
                sourceStreams.Add(input);
                var form = XPdfForm.FromStream(input);
                // XPdfForm page numbers start at 1, so the index is shifted.
                form.PageNumber = i + 1;

                if (form.PointWidth <= 0 || form.PointHeight <= 0)
                    throw new InvalidOperationException(Loc.F($"Seite {i + 1} hat eine ungültige Größe."));

                var page = target.AddPage();
                page.Width = XUnit.FromPoint(widthPt);
                page.Height = XUnit.FromPoint(heightPt);
                if (rotations[i] != 0) page.Elements.SetInteger("/Rotate", rotations[i]);

                using var gfx = XGraphics.FromPdfPage(page);
                // The smaller factor keeps the aspect ratio, so the page fits inside the target,
                // e.g. Letter on A4: min(0.973, 1.063) = 0.973.
                var factor = Math.Min(widthPt / form.PointWidth, heightPt / form.PointHeight);
                if (!double.IsFinite(factor) || factor <= 0)
                    throw new InvalidOperationException(Loc.F($"Seite {i + 1}: Skalierung nicht berechenbar."));
                var drawWidth = form.PointWidth * factor;
                var drawHeight = form.PointHeight * factor;
                // Centers the scaled page, leaving equal margins on the side that does not fill
                // the target.
                gfx.DrawImage(form, (widthPt - drawWidth) / 2, (heightPt - drawHeight) / 2, drawWidth, drawHeight);
            }

            using var output = new MemoryStream();
            target.Save(output, closeStream: false);
            return output.ToArray();
        }
        finally
        {
            foreach (var s in sourceStreams) s.Dispose();
        }
    }
}

/// <summary>Übliche Seitengrößen in PDF-Punkten (1 mm ≈ 2,835 pt).</summary>
public static class PageSize
{
    /// <summary>
    /// A4 is 210 × 297 mm: 210 × 2.835 ≈ 595.28 pt.
    /// </summary>
    public static readonly (double Width, double Height) A4 = (595.28, 841.89);
    public static readonly (double Width, double Height) A3 = (841.89, 1190.55);
    public static readonly (double Width, double Height) Letter = (612, 792);
    public static readonly (double Width, double Height) Legal = (612, 1008);
}
