/*
 * Blacks out rectangles on chosen pages. Each such page is rendered to a bitmap, the rectangles
 * are painted onto it, and the result is embedded as a JPEG page; all other pages are imported
 * unchanged. ApplyRedactions checks the zero-based page keys first, then rebuilds the document in
 * page order. AddRedactedPage renders from the original bytes, and Clamp keeps each normalized
 * rectangle inside the page.
 */
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using SkiaSharp;

namespace PeDeF.Core;

/// <summary>
/// Schwärzung durch Rasterisieren: jede betroffene Seite wird gerendert, die Rechtecke schwarz
/// übermalt und als Bild neu eingebettet. Der Text darunter ist damit physikalisch aus der Datei entfernt.
/// Koordinaten liegen normiert (0–1) mit Ursprung oben links; betroffene Seiten werden zu reinen Bildseiten.
/// </summary>
public sealed class PdfRedactionService
{
    public byte[] ApplyRedactions(
        byte[] source,
        IReadOnlyDictionary<int, IReadOnlyList<RedactionRect>> redactionsByPage,
        int dpi = 200)
    {
        using var src = new MemoryStream(source, false);
        // Import mode lets the untouched pages be added to the separate target document below.
        using var doc = PdfReader.Open(src, PdfDocumentOpenMode.Import);

        // Every key is checked before any page is built, so an unknown index fails before any
        // output is produced.
        foreach (var key in redactionsByPage.Keys)
        {
            if (key < 0 || key >= doc.PageCount)
                throw new ArgumentOutOfRangeException(nameof(redactionsByPage),
                    Loc.F($"Seite {key} existiert nicht (Dokument hat {doc.PageCount} Seiten)."));
        }

        var target = new PdfDocument();
        try
        {
            for (var i = 0; i < doc.PageCount; i++)
            {
                // A page whose rectangle list is empty is copied as is, not rasterized.
                if (redactionsByPage.TryGetValue(i, out var rects) && rects.Count > 0)
                    AddRedactedPage(target, source, i, rects, dpi);
                else
                    target.AddPage(doc.Pages[i]);
            }

            using var output = new MemoryStream();
            // closeStream false keeps the MemoryStream open so ToArray can still read it.
            target.Save(output, closeStream: false);
            return output.ToArray();
        }
        finally
        {
            target.Dispose();
        }
    }

    private static void AddRedactedPage(PdfDocument target, byte[] source, int pageIndex,
        IReadOnlyList<RedactionRect> rects, int dpi)
    {
        // Renders from the original byte array at the requested DPI, independent of the opened
        // document.
        using var pageImage = Conversion.ToImage(source, pageIndex, options: new RenderOptions(Dpi: dpi));
        using (var canvas = new SKCanvas(pageImage))
        using (var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false })
        {
            foreach (var nw in rects)
            {
                var r = Clamp(nw);
                // Normalized values scale by the bitmap size. For example, X 0.1 on a
                // 1700-pixel-wide image starts at 170 px.
                var rect = SKRect.Create(
                    (float)(r.X * pageImage.Width),
                    (float)(r.Y * pageImage.Height),
                    (float)(r.Width * pageImage.Width),
                    (float)(r.Height * pageImage.Height));
                canvas.DrawRect(rect, paint);
            }
        }

        // The redacted page is stored as a JPEG at quality 92.
        using var data = pageImage.Encode(SKEncodedImageFormat.Jpeg, 92);
        using var ms = new MemoryStream(data.ToArray());
        using var xImage = XImage.FromStream(ms);

        var page = target.AddPage();
        // Converts pixels back to points so the page keeps its rendered size. For example, 1700 px
        // at 200 dpi gives 1700 * 72 / 200 = 612 pt.
        page.Width = XUnit.FromPoint(pageImage.Width * 72.0 / dpi);
        page.Height = XUnit.FromPoint(pageImage.Height * 72.0 / dpi);
        using var g = XGraphics.FromPdfPage(page);
        g.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
    }

    private static RedactionRect Clamp(RedactionRect r)
    {
        var x = Math.Clamp(r.X, 0, 1);
        var y = Math.Clamp(r.Y, 0, 1);
        // Width is limited to the space right of X, so X 0.9 with width 0.5 becomes 0.1. Negative
        // sizes become 0.
        var w = Math.Clamp(r.Width, 0, 1 - x);
        var h = Math.Clamp(r.Height, 0, 1 - y);
        return new RedactionRect(x, y, w, h);
    }
}

/// <summary>Rechteck einer Schwärzung, normiert 0–1 (Ursprung oben links), unabhängig von der Renderauflösung.</summary>
public readonly record struct RedactionRect(double X, double Y, double Width, double Height);
