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
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "pedef-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void IsolateProfile()
    {
        // The app data folder must exist, or .NET names none and the stores write beside the tests.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    /// <summary>A document with one A4 page per entry, each with its texts at (x, y) points from the top left.</summary>
    public static byte[] Make(params (string Text, double X, double Y)[][] pages)
    {
        // CreateBlank loads the Core, which sets the font resolver, and gives the first page.
        using var doc = PdfReader.Open(new MemoryStream(PdfEditSession.CreateBlank().CurrentBytes), PdfDocumentOpenMode.Modify);
        for (int i = 0; i < pages.Length; i++)
        {
            var page = i == 0 ? doc.Pages[0] : doc.AddPage(new PdfPage { Width = doc.Pages[0].Width, Height = doc.Pages[0].Height });
            using var gfx = XGraphics.FromPdfPage(page);
            foreach (var (text, x, y) in pages[i])
                gfx.DrawString(text, new XFont("LiberationSans", 14), XBrushes.Black, x, y);
        }
        using var output = new MemoryStream();
        doc.Save(output, false);
        return output.ToArray();
    }

    public static string Save(byte[] pdf, string name = "test.pdf")
    {
        var path = Path.Combine(Home, Guid.NewGuid().ToString("N") + "-" + name);
        File.WriteAllBytes(path, pdf);
        return path;
    }

    /// <summary>Adds a text field <paramref name="name"/> at the rectangle (points, from the top left) of page 0.</summary>
    public static byte[] WithTextField(byte[] pdf, string name, double x, double y, double width, double height)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var page = doc.Pages[0];
        double pageHeight = page.Height.Point;
        var field = new PdfDictionary(doc);
        field.Elements.SetName("/Type", "/Annot");
        field.Elements.SetName("/Subtype", "/Widget");
        field.Elements.SetName("/FT", "/Tx");
        field.Elements["/T"] = new PdfString(name);
        field.Elements["/V"] = new PdfString("");
        field.Elements["/Rect"] = new PdfArray(doc, new PdfReal(x), new PdfReal(pageHeight - y - height), new PdfReal(x + width), new PdfReal(pageHeight - y));
        doc.Internals.AddObject(field);
        field.Elements["/P"] = page.Reference;
        page.Elements.GetArray("/Annots")?.Elements.Add(field.Reference!);
        if (!page.Elements.ContainsKey("/Annots")) page.Elements["/Annots"] = new PdfArray(doc, field.Reference!);
        var form = new PdfDictionary(doc);
        form.Elements["/Fields"] = new PdfArray(doc, field.Reference!);
        doc.Internals.Catalog.Elements["/AcroForm"] = form;
        using var output = new MemoryStream();
        doc.Save(output, false);
        return output.ToArray();
    }
}
