/*
 * Builds test PDFs from the program's own blank document and keeps every file and setting the
 * tests write under one temporary folder. A module initializer points the profile variables at
 * that folder before any test starts, so per-user paths resolved from them land there too.
 * Generated pages are A4 with 14 pt text at given points. Text checks work in fractions of the
 * shown page, and the form builder writes raw AcroForm dictionaries through PdfSharp's low-level
 * objects.
 */
using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PeDeF.Core;

namespace PeDeF.Tests;

/// <summary>Test PDFs made in the test, and an app data folder of their own.</summary>
public static class TestPdf
{
    /// <summary>
    /// The folder name differs on every run, so separate runs do not share files.
    /// </summary>
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pedef-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A module initializer runs once when the test assembly loads, before any test code.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateProfile()
    {
        Directory.CreateDirectory(Home);
        // Both profile variables point into Home, so per-user paths resolved from them during
        // tests fall inside it.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    /// <summary>A document with one A4 page per entry, each with its texts at (x, y) points from the top left.</summary>
    public static byte[] Make(params (string Text, double X, double Y)[][] pages)
    {
        // CreateBlank loads the Core, which sets the font resolver, and gives the first page.
        using var doc = PdfReader.Open(new MemoryStream(PdfEditSession.CreateBlank().CurrentBytes), PdfDocumentOpenMode.Modify);
        // Page 0 reuses the blank page, and each further page copies its size. With no entries at
        // all, the result is still one blank page.
        for (int i = 0; i < pages.Length; i++)
        {
            var page = i == 0 ? doc.Pages[0] : doc.AddPage(new PdfPage { Width = doc.Pages[0].Width, Height = doc.Pages[0].Height });
            using var gfx = XGraphics.FromPdfPage(page);
            // The text service tests find each word's lower edge at the y given here.
            foreach (var (text, x, y) in pages[i])
                gfx.DrawString(text, new XFont("LiberationSans", 14), XBrushes.Black, x, y);
        }
        using var output = new MemoryStream();
        // Passing false keeps the output stream open, so ToArray can still read it.
        doc.Save(output, false);
        return output.ToArray();
    }

    /// <summary>A page as PDFium draws it, one pixel a point.</summary>
    public static SkiaSharp.SKBitmap Render(byte[] pdf, int page)
        => SkiaSharp.SKBitmap.Decode(new PdfRenderService().RenderPageBytesAsync(pdf, page, dpi: 72).GetAwaiter().GetResult());

    /// <summary>Page <paramref name="page"/> has text, all of it within the page as shown (0..1 both ways).</summary>
    public static void AssertTextOnPage(byte[] pdf, int page)
    {
        var words = new PdfTextService().GetWords(pdf, page);
        Assert.NotEmpty(words);
        // Coordinates are fractions of the shown page, so 0..1 on both axes means fully visible.
        // The word's ToString becomes the failure message.
        Assert.All(words, w => Assert.True(w.X >= 0 && w.Y >= 0 && w.X + w.Width <= 1 && w.Y + w.Height <= 1, w.ToString()));
    }

    public static string Save(byte[] pdf, string name = "test.pdf")
    {
        // The GUID prefix keeps same-named files from different tests apart.
        var path = Path.Combine(Home, Guid.NewGuid().ToString("N") + "-" + name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    /// <summary>
    /// Adds a form to page 0: text field "Name", shown twice (100,200 and 350,200, 200×30 pt from the top left), check box
    /// "Zustimmung", shown twice (100,250 and 300,250), combo box "Land" with DE/AT (100,300) and radio group "Farbe" with
    /// Rot/Blau (100,350 and 140,350).
    /// </summary>
    public static byte[] WithForm(byte[] pdf)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var page = doc.Pages[0];
        // This new annotation array replaces any the page already had.
        var annots = new PdfArray(doc);
        page.Elements["/Annots"] = annots;
        var fields = new PdfArray(doc);
        // Makes one widget annotation. Its Rect flips the top-left y into PDF's bottom-up space,
        // so on an 842 pt page y 200 with height 30 becomes 612 to 642. With a parent it links to
        // that parent; without one it is itself a top-level field.
        PdfDictionary Widget(double x, double y, double w, double h, PdfDictionary? parent = null)
        {
            var widget = new PdfDictionary(doc);
            widget.Elements.SetName("/Type", "/Annot");
            widget.Elements.SetName("/Subtype", "/Widget");
            widget.Elements["/Rect"] = new PdfArray(doc, new PdfReal(x), new PdfReal(page.Height.Point - y - h), new PdfReal(x + w), new PdfReal(page.Height.Point - y));
            // Registering the object must come before the /P and Reference uses below, since a
            // reference exists only once the object is registered.
            doc.Internals.AddObject(widget);
            widget.Elements["/P"] = page.Reference;
            annots.Elements.Add(widget.Reference!);
            if (parent is null) fields.Elements.Add(widget.Reference!);
            else widget.Elements["/Parent"] = parent.Reference;
            return widget;
        }
        // Normal appearances for a button: an on state named by the argument, whose stream fills a
        // 20 × 20 square, and an Off state whose stream draws nothing.
        PdfDictionary States(string on)
        {
            var states = new PdfDictionary(doc);
            foreach (var name in new[] { on, "Off" })
            {
                var stream = new PdfDictionary(doc);
                stream.Elements.SetName("/Type", "/XObject");
                stream.Elements.SetName("/Subtype", "/Form");
                stream.Elements["/BBox"] = new PdfArray(doc, new PdfReal(0), new PdfReal(0), new PdfReal(20), new PdfReal(20));
                stream.CreateStream(System.Text.Encoding.ASCII.GetBytes(name == "Off" ? "" : "0 0 20 20 re f"));
                doc.Internals.AddObject(stream);
                states.Elements["/" + name] = stream.Reference;
            }
            var ap = new PdfDictionary(doc);
            ap.Elements["/N"] = states;
            return ap;
        }
        var text = new PdfDictionary(doc);
        // The parent field is registered first, because its widgets take its reference as /Parent.
        doc.Internals.AddObject(text);
        text.Elements.SetName("/FT", "/Tx");
        text.Elements["/T"] = new PdfString("Name");
        // Two widgets share one field, so a single value shows in both places.
        text.Elements["/Kids"] = new PdfArray(doc, Widget(100, 200, 200, 30, text).Reference!, Widget(350, 200, 200, 30, text).Reference!);
        fields.Elements.Add(text.Reference!);
        var check = new PdfDictionary(doc);
        doc.Internals.AddObject(check);
        check.Elements.SetName("/FT", "/Btn");
        check.Elements["/T"] = new PdfString("Zustimmung");
        var boxes = new PdfArray(doc);
        foreach (var x in new[] { 100.0, 300.0 })
        {
            var box = Widget(x, 250, 20, 20, check);
            box.Elements["/AP"] = States("Yes");
            // /AS /Off shows each box unchecked at the start.
            box.Elements.SetName("/AS", "/Off");
            boxes.Elements.Add(box.Reference!);
        }
        check.Elements["/Kids"] = boxes;
        fields.Elements.Add(check.Reference!);
        // The combo box has no parent, so field and widget are one dictionary, and Widget has
        // already put it in the field list.
        var combo = Widget(100, 300, 150, 20);
        combo.Elements.SetName("/FT", "/Ch");
        // Field flag 1 << 17 marks this choice field as a combo box.
        combo.Elements.SetInteger("/Ff", 1 << 17);
        combo.Elements["/T"] = new PdfString("Land");
        combo.Elements["/Opt"] = new PdfArray(doc, new PdfString("DE"), new PdfString("AT"));
        var radio = new PdfDictionary(doc);
        doc.Internals.AddObject(radio);
        radio.Elements.SetName("/FT", "/Btn");
        // Field flag 1 << 15 marks this button field as a radio group; each kid's on state is
        // named after its option, Rot or Blau.
        radio.Elements.SetInteger("/Ff", 1 << 15);
        radio.Elements["/T"] = new PdfString("Farbe");
        var kids = new PdfArray(doc);
        foreach (var (option, x) in new[] { ("Rot", 100.0), ("Blau", 140.0) })
        {
            var kid = Widget(x, 350, 20, 20, radio);
            kid.Elements["/AP"] = States(option);
            kid.Elements.SetName("/AS", "/Off");
            kids.Elements.Add(kid.Reference!);
        }
        radio.Elements["/Kids"] = kids;
        fields.Elements.Add(radio.Reference!);
        var form = new PdfDictionary(doc);
        form.Elements["/Fields"] = fields;
        // The form dictionary set on the catalog replaces any form the document had.
        doc.Internals.Catalog.Elements["/AcroForm"] = form;
        using var output = new MemoryStream();
        doc.Save(output, false);
        return output.ToArray();
    }
}
