using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Builds one-page Form-XObject appearance streams for new and edited markups by drawing into a scratch page and
/// lifting its content stream into a detached form XObject. XGraphics reproduces the PoC canvas geometry
/// path-for-path, so a pen-stroked content block is faithful.
/// </summary>
internal static class AppearanceBuilder
{
    /// <summary>Render <paramref name="draw"/> into a <paramref name="width"/>×<paramref name="height"/> point form XObject.</summary>
    public static PdfDictionary Build(PdfDocument doc, double width, double height, Action<XGraphics> draw)
        => Build(doc, width, height, gfx => { draw(gfx); return new XRect(0, 0, width, height); }).Dictionary;

    /// <summary>
    /// Like <see cref="Build(PdfDocument, double, double, Action{XGraphics})"/>, but the draw callback reports the
    /// ink's own box (top-left page coordinates) — returned with the detached form XObject so a caller can size and
    /// offset a widget <c>Rect</c> around just the marks, not the whole paper.
    /// </summary>
    public static (PdfDictionary Dictionary, XRect Ink) Build(PdfDocument doc, double width, double height, Func<XGraphics, XRect> draw)
    {
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);
        XRect ink;
        using (var gfx = XGraphics.FromPdfPage(page))
            ink = draw(gfx);
        // Read after the graphics object is disposed, so all of the drawing has been written to
        // the page's content.
        byte[] content = ReadContent(page);
        var resources = page.Elements.GetDictionary("/Resources");
        var form = new PdfDictionary(doc);
        doc.Internals.AddObject(form);
        form.Elements.SetName("/Type", "/XObject");
        form.Elements.SetName("/Subtype", "/Form");
        form.Elements.SetInteger("/FormType", 1);
        var box = new PdfArray(doc);
        // The ink box is measured in top-left space, but a viewer resolves /BBox in PDF bottom-left space:
        // flip the box to that space.
        double top = height - ink.Bottom, bottom = height - ink.Top;
        foreach (double coordinate in new[] { ink.Left, top, ink.Right, bottom })
            box.Elements.Add(new PdfReal(Math.Round(coordinate, 4)));
        form.Elements["/BBox"] = box;
        if (resources is not null)
        {
            // The form refers to the resources by reference, so they must be an indirect object
            // that outlives the removed page.
            if (resources.Reference is null) doc.Internals.AddObject(resources);
            form.Elements["/Resources"] = resources.Reference;
        }
        form.CreateStream(content);
        // The page served only as a drawing surface. The form was added to the document on its
        // own, so it stays.
        doc.Pages.Remove(page);
        return (form, ink);
    }

    /// <summary>Concatenate the page's (possibly multiple/compressed) content streams.</summary>
    private static byte[] ReadContent(PdfPage page)
    {
        using var bytes = new MemoryStream();
        foreach (PdfItem item in ((PdfArray)page.Contents).Elements)
        {
            var stream = ((item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary)?.Stream;
            if (stream is null) continue;
            // UnfilteredValue gives the decoded bytes, so a compressed stream is copied
            // uncompressed.
            bytes.Write(stream.UnfilteredValue);
            // The newline stops the last operator of one stream from running into the first
            // operator of the next.
            bytes.WriteByte((byte)'\n');
        }
        return bytes.ToArray();
    }
}
