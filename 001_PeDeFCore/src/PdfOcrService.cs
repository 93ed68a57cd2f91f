using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// makes a scanned PDF searchable and selectable by adding an invisible text layer on top of
/// the rasterized pages. the text is real text, not an image of text, so it can be copied,
/// found with <see cref="PdfSearchService"/> and redacted like any other content
/// </summary>
public sealed class PdfOcrService
{
    private readonly PdfRenderService _renderer = new();

    /// <summary>
    /// renders every page, recognizes its words and writes the document with an invisible
    /// text layer to <paramref name="targetPath"/>
    /// </summary>
    public async Task MakeSearchableAsync(
        string sourcePath,
        string targetPath,
        IOcrEngine engine,
        string? password = null,
        IProgress<(int Page, int Total)>? progress = null)
    {
        // pages are rendered at 150 as the resolution argument; the word positions are only used
        // as fractions of the page, so they don't depend on this value
        IReadOnlyList<byte[]> images = await _renderer.RenderAsync(sourcePath, password, 150);

        List<IReadOnlyList<OcrWord>> wordsByPage = new(images.Count);
        for (int i = 0; i < images.Count; i++)
        {
            int page = i;
            // recognition runs one page at a time on the thread pool, so progress is reported
            // strictly in page order
            wordsByPage.Add(await Task.Run(() => engine.Recognize(images[page])));
            progress?.Report((i + 1, images.Count));
        }

        using PdfDocument doc = password is null
            ? PdfReader.Open(sourcePath, PdfDocumentOpenMode.Modify)
            : PdfReader.Open(sourcePath, password, PdfDocumentOpenMode.Modify);

        // only pages present in both the document and the recognition results get a text layer,
        // should the counts differ
        int pageCount = Math.Min(doc.PageCount, wordsByPage.Count);
        for (int i = 0; i < pageCount; i++)
        {
            AddTextLayer(doc.Pages[i], wordsByPage[i]);
        }

        KeepProtection(doc, password);
        doc.Save(targetPath);
    }

    /// <summary>
    /// draws every recognized word into the page, with a font size matching the height of
    /// the recognized bounding box. the text is drawn invisibly (text render mode 3), so nothing
    /// that is already visible on the page is covered or altered. this is a plain-text layer only
    /// </summary>
    private static void AddTextLayer(PdfPage page, IReadOnlyList<OcrWord> words)
    {
        if (words.Count == 0)
        {
            return;
        }

        // the words were recognized on the page as shown, so they are drawn in its points (top
        // left, turned with the page)
        var space = PageSpace.Of(page);
        double width = space.VisualWidth;
        double height = space.VisualHeight;
        XSolidBrush brush = new(XColor.FromArgb(0, 0, 0, 0));

        using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            gfx.MultiplyTransform(space.ToGraphics(page.Height.Point));
            foreach (OcrWord word in words)
            {
                // word coordinates are fractions of the page, so the height fraction times the page
                // height gives the size in points; the minimum of 1 keeps a zero-height word drawable
                double size = Math.Max(word.Height * height, 1);
                XFont font = new("LiberationSans", size);
                // the baseline goes at the bottom edge of the word box, because DrawString places text
                // on its baseline
                gfx.DrawString(word.Text, font, brush, word.X * width, (word.Y + word.Height) * height);
            }
        }

        // PDFsharp writes a brush with alpha 0 as plain black, so each text object of the new layer
        // gets text render mode 3: neither filled nor stroked, yet real text that can be searched
        // and selected
        PdfDictionary layer = (PdfDictionary)((PdfReference)page.Contents.Elements[^1]).Value;
        CSequence sequence = ContentReader.ReadContent(layer.Stream.UnfilteredValue);
        for (int i = sequence.Count - 1; i >= 0; i--)
        {
            if (sequence[i] is COperator { Name: "BT" })
            {
                sequence.Insert(i + 1, ContentReader.ReadContent(Encoding.ASCII.GetBytes("3 Tr"))[0]);
            }
        }
        layer.Stream.Value = sequence.ToContent();
        layer.Elements.Remove("/Filter");
        layer.Elements.Remove("/DecodeParms");
    }

    /// <summary>
    /// re-applies the same password as both user and owner password, so the result stays as
    /// encrypted as the source. unencrypted sources remain unencrypted
    /// </summary>
    private static void KeepProtection(PdfDocument doc, string? password)
    {
        // without a password the document is saved with whatever security it was opened with
        if (password is null)
        {
            return;
        }

        // the same password is used as both user and owner password, so whoever could open the
        // source can open the result with the same password
        doc.SecurityHandler.SetEncryptionToV5(true);
        doc.SecuritySettings.UserPassword = password;
        doc.SecuritySettings.OwnerPassword = password;
    }
}
