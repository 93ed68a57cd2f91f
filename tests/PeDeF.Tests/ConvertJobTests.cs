/*
 * Checks that a one-page PDF holding a small two-by-two table survives conversion to office
 * formats, plain text, CSV, a spreadsheet, images and a searchable OCR layer, and that a batch run
 * refuses a bad input. Each test writes into a fresh temporary folder from Folder. Zip-based
 * office results are read through Entry, which joins the text of every archive entry under a path
 * prefix, and the rest are read as plain files. The OCR test chains rendering, image-to-PDF,
 * rotation and recognition, so each step feeds the next.
 */
using System.IO.Compression;
using System.Reflection;
using Avalonia.Headless.XUnit;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PeDeF.Core;
using PeDeF.Services;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J47–J53: conversion through LibreOffice, images, OCR and batch, behind the licence check.</summary>
public class ConvertJobTests
{
    /// <summary>
    /// Four words at two heights 30 pt apart and two x positions far apart, so the extracted text
    /// forms two rows of two cells: "Umsatz" with "4711", then "Kosten" with "12".
    /// </summary>
    private static readonly byte[] Table = TestPdf.Make([("Umsatz", 100, 100), ("4711", 300, 100), ("Kosten", 100, 130), ("12", 300, 130)]);

    /// <summary>
    /// Every call makes a new, uniquely named folder under the temp path, so one test's output
    /// never mixes with another's.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("pedef-out").FullName;

    /// <summary>
    /// Joins the text of all entries whose full name starts with the prefix, so "ppt/slides/"
    /// collects every slide; a prefix matching nothing gives an empty string, which makes the
    /// caller's Contains fail.
    /// </summary>
    private static string Entry(string zip, string prefix)
    {
        using var archive = ZipFile.OpenRead(zip);
        return string.Concat(archive.Entries.Where(e => e.FullName.StartsWith(prefix)).Select(e => new StreamReader(e.Open()).ReadToEnd()));
    }

    [Fact]
    public async Task J47_J52_OfficeTargetsHoldThePdfsText()
    {
        var input = TestPdf.Save(Table, "tabelle.pdf");
        var folder = Folder();

        // The docx and pptx results are zip packages, so the word is looked for inside their
        // document parts rather than in the raw file; html, xml and txt are read directly as text.
        Assert.Contains("Umsatz", Entry(await BatchConverter.ConvertAsync(input, "docx", folder), "word/document.xml"));
        Assert.Contains("Umsatz", Entry(await BatchConverter.ConvertAsync(input, "pptx", folder), "ppt/slides/"));
        Assert.Contains("Umsatz", File.ReadAllText(await BatchConverter.ConvertAsync(input, "html", folder)));
        Assert.Contains("Umsatz", File.ReadAllText(await BatchConverter.ConvertAsync(input, "xml", folder)));
        // The tab between the two words shows that the wide gap from x 100 to x 300 is read as a
        // column break and not as spaces.
        Assert.Contains("Umsatz\t4711", File.ReadAllText(await BatchConverter.ConvertAsync(input, "txt", folder)));
    }

    [Fact]
    public void J47_J48_AFixedWidthLineKeepsItsSpacesAndAColumnGapIsATab()
    {
        // Opens a blank one-page PDF for changes so text can be drawn on its first page in a
        // monospaced font, where every space has the same width.
        using var doc = PdfReader.Open(new MemoryStream(TestPdf.Make([])), PdfDocumentOpenMode.Modify);
        using (var gfx = XGraphics.FromPdfPage(doc.Pages[0]))
        {
            var mono = new XFont("LiberationMono", 12);
            gfx.DrawString("Menge Preis Summe", mono, XBrushes.Black, 72, 100);
            // Drawn on the same baseline far right of the first phrase, so extraction must join
            // the two with a tab instead of fixed-width spaces.
            gfx.DrawString("4711", mono, XBrushes.Black, 400, 100);
            // A space is wider than "now" and "or" are high.
            gfx.DrawString("42 EUR now or never", mono, XBrushes.Black, 72, 130);
            gfx.DrawString("Ende", mono, XBrushes.Black, 72, 160);
        }
        // The inner using block has already ended here, so the drawing is finished before the
        // document is saved.
        using var pdf = new MemoryStream();
        doc.Save(pdf, false);

        var text = new PdfTextService().ExtractText(pdf.ToArray());
        Assert.Contains("Menge Preis Summe\t4711", text);
        // The newline right after "never" shows the whole phrase comes out as one line ending
        // there, its spaces not taken for column gaps.
        Assert.Contains("42 EUR now or never\n", text);

        // Turned right in the program, the lines run down the page and read as before.
        var session = PdfEditSession.Open(TestPdf.Save(pdf.ToArray()));
        session.RotatePages([0], 90);
        Assert.Contains("Menge Preis Summe\t4711\n42 EUR now or never\nEnde\n", new PdfTextService().ExtractText(session.CurrentBytes));
    }

    [Fact]
    public async Task J48_TheSheetHoldsTheTableInItsCells()
    {
        var work = Folder();
        var csv = Path.Combine(work, "tabelle.csv");
        // The extracted text is turned into CSV first, and that CSV file, not the PDF, is what the
        // office service turns into a spreadsheet.
        await File.WriteAllTextAsync(csv, TextTableService.ToCsv(new PdfTextService().ExtractText(Table)));

        // Besides the source and target format, the call gets an output folder inside the work
        // folder and a filter string that is passed on as given.
        var xlsx = await new OfficeConversionService().ConvertAsync(csv, "xlsx", Path.Combine(work, "out"),
            "Text - txt - csv (StarCalc):44,34,76,1,,0,false,true,true,false");

        // In the xlsx format text cells are kept in the shared-string table, so the number is
        // looked for as a cell value in the sheet and "Kosten" among the shared strings.
        Assert.Contains("<v>4711</v>", Entry(xlsx, "xl/worksheets/sheet1.xml"));
        Assert.Contains("Kosten", Entry(xlsx, "xl/sharedStrings.xml"));
    }

    [Fact]
    public void StaleConversionFoldersAreCleanedUp()
    {
        // Creates a folder in the temp path with the service's own name prefix and puts a file in
        // it, so cleanup has to remove a folder that is not empty.
        var stale = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), OfficeConversionService.WorkDirPrefix + Guid.NewGuid().ToString("N")));
        File.WriteAllText(Path.Combine(stale.FullName, "rest.pdf"), "x");

        OfficeConversionService.CleanupStaleDirectories();

        // Directory.Exists asks the file system again by path, since the DirectoryInfo can still
        // report the state from when it was created.
        Assert.False(stale.Exists && Directory.Exists(stale.FullName));
    }

    /// <summary>
    /// A run of two spaces, like a tab, separates cells, and the expected rows end with CRLF,
    /// mapped to the platform's newline before comparing. A cell starting with "=" gets a leading
    /// apostrophe, and a cell holding quotes or a comma is wrapped in quotes with its inner quotes
    /// doubled.
    /// </summary>
    [Theory]
    [InlineData("Umsatz  4711\nKosten\t12", "Umsatz,4711\r\nKosten,12\r\n")]
    [InlineData("=SUMME(A1)  \"zitiert\", ja", "'=SUMME(A1),\"\"\"zitiert\"\", ja\"\r\n")]
    public void TableTextBecomesCsv(string text, string csv)
        => Assert.Equal(csv.Replace("\r\n", Environment.NewLine), TextTableService.ToCsv(text));

    [Fact]
    public void J49_EveryPageBecomesOneImage()
    {
        var folder = Folder();
        // Three empty pages, so each export must write exactly three files.
        var pdf = TestPdf.Make([], [], []);

        var png = new PdfExportService().ExportPagesAsImages(pdf, folder, "seite", ImageExportFormat.Png, 50);
        var jpg = new PdfExportService().ExportPagesAsImages(pdf, folder, "seite", ImageExportFormat.Jpeg, 50);

        Assert.Equal(3, png.Count);
        Assert.All(jpg, p => Assert.Equal(".jpg", Path.GetExtension(p)));
        // The first byte of the first file must be the first byte of the PNG signature, so it
        // holds PNG data and not only a .png name.
        Assert.Equal(0x89, File.ReadAllBytes(png[0])[0]);
    }

    [AvaloniaFact]
    public async Task J50_AnOfficeFileOpensAsANewUnsavedTab()
    {
        // A unique name under the test home; the tab is expected to carry this name with a .pdf
        // extension.
        var rtf = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".rtf");
        File.WriteAllText(rtf, @"{\rtf1\ansi Brief an Erika\par}");
        var window = new MainWindow();
        window.Show();

        // The open method is not public, so it is found by reflection and the Task it returns is
        // awaited; the null-forgiving operators make a missing method fail with an exception.
        await (Task)typeof(MainWindow).GetMethod("OpenOfficeFileAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(window, [rtf])!;

        var vm = (PeDeF.ViewModels.MainViewModel)window.DataContext!;
        // The converted document has no PDF on disk yet, so the tab counts as changed.
        Assert.True(vm.IsDirty);
        Assert.Equal(Path.GetFileNameWithoutExtension(rtf) + ".pdf", vm.DocumentName);
        Assert.Single(new PdfTextService().Search(vm.Session!.CurrentBytes, "Erika"));
        window.Close();
    }

    [Theory]
    [InlineData(0)]
    [InlineData(90)]
    public async Task J51_AScannedPageBecomesSearchable(int turn)
    {
        // A page scanned sideways, then shown upright by /Rotate.
        var text = PdfEditSession.FromImportedBytes(TestPdf.Make([("Rechnung Nummer", 100, 150)]));
        // For a turn of 90 the text page is first turned back by -90, so the rendered image shows
        // the words sideways; turning the scan forward by the same amount later shows them upright
        // again.
        if (turn != 0) text.RotatePages([0], -turn);
        var image = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".png");
        // The page rendered at 200 dpi is the raw scan; wrapped into a PDF it has no text layer,
        // which the empty search below confirms.
        File.WriteAllBytes(image, await new PdfRenderService().RenderPageBytesAsync(text.CurrentBytes, 0, dpi: 200));
        var scan = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        new PdfExportService().ImagesToPdf([image], scan);
        var scanned = PdfEditSession.Open(scan);
        if (turn != 0) scanned.RotatePages([0], turn);
        File.WriteAllBytes(scan, scanned.CurrentBytes);
        Assert.Empty(new PdfTextService().Search(File.ReadAllBytes(scan), "Rechnung"));
        var target = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");

        // The engine is disposed right after the OCR pass; "deu+eng" asks for both languages at
        // once.
        using (var engine = new TesseractOcrEngine("deu+eng"))
            await new PdfOcrService().MakeSearchableAsync(scan, target, engine);

        var hit = Assert.Single(new PdfTextService().Search(File.ReadAllBytes(target), "Rechnung"));
        // The text layer is invisible: the page renders as the scan did.
        using var before = TestPdf.Render(File.ReadAllBytes(scan), 0);
        using var after = TestPdf.Render(File.ReadAllBytes(target), 0);
        // Counting dark pixels, red below 128, on both renders shows the added text layer draws
        // nothing visible.
        Assert.Equal(before.Pixels.Count(p => p.Red < 128), after.Pixels.Count(p => p.Red < 128));
        // The hit lies on the scanned word.
        int dark = 0, all = 0;
        // Hit coordinates are fractions of the page, so multiplying by the image size gives the
        // hit's pixel box; for example X 0.2 on a 1000-pixel-wide render starts at column 200.
        for (int y = (int)(hit.Y * before.Height); y < (hit.Y + hit.Height) * before.Height; y++)
            for (int x = (int)(hit.X * before.Width); x < (hit.X + hit.Width) * before.Width; x++, all++)
                if (before.GetPixel(x, y).Red < 128) dark++;
        // At least a tenth of the box's pixels plus one must be dark, so a box over blank paper
        // fails; a 40 by 10 box of 400 pixels needs 41.
        Assert.InRange(dark, all / 10 + 1, all);
    }

    [Fact]
    public async Task J52_BatchReportsAFailingFileAndConvertsTheRest()
    {
        var folder = Folder();
        var text = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".txt");
        File.WriteAllText(text, "kein PDF");

        // A text file is refused with an exception; for png the next call returns the output
        // folder itself, since one image is written per page.
        await Assert.ThrowsAsync<InvalidOperationException>(() => BatchConverter.ConvertAsync(text, "png", folder));
        Assert.Equal(folder, await BatchConverter.ConvertAsync(TestPdf.Save(TestPdf.Make([], [])), "png", folder));
        // The two pages of the valid file give exactly two png files.
        Assert.Equal(2, Directory.GetFiles(folder, "*.png").Length);
    }
}
