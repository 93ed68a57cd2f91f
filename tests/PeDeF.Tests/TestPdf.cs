using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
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
        Directory.CreateDirectory(Home);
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
}
