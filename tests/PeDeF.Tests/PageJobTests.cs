/*
 * Runs page edits end to end on generated PDFs whose pages each carry one label word. A test loads
 * a document into MainViewModel and applies an edit, mostly through EditAsync, which returns
 * whether the edit was accepted. It then reads the session's current bytes back through Order, so
 * the page order, deletions and inserts show up as plain string arrays. Window-only tasks are
 * reached by reflection through Call, and a few steps go straight to the edit session so that they
 * skip the view model.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Headless.XUnit;
using PdfSharp.Pdf.IO;
using PeDeF.Core;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J37–J46: page tools, on five pages numbered "S1" … "S5".</summary>
public class PageJobTests
{
    /// <summary>
    /// Shared source bytes for most tests; each page is A4 with its label drawn at 100, 100. J38
    /// and J46 also read these bytes directly.
    /// </summary>
    private static readonly byte[] Five = TestPdf.Make(
        [("S1", 100, 100)], [("S2", 100, 100)], [("S3", 100, 100)], [("S4", 100, 100)], [("S5", 100, 100)]);

    /// <summary>
    /// Reads the page order back: one entry per page, holding the text of the first word found on
    /// it. A page with no words, such as a blank page or a plain picture, gives an empty string,
    /// and J41 relies on that.
    /// </summary>
    private static string[] Order(byte[] pdf)
    {
        var service = new PdfTextService();
        // Only the page count comes from PdfSharp, opened in import mode to read; the words come
        // from PdfTextService page by page.
        int count = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).PageCount;
        return Enumerable.Range(0, count).Select(i => service.GetWords(pdf, i).FirstOrDefault().Text ?? "").ToArray();
    }

    /// <summary>
    /// Writes the bytes to a new file under TestPdf.Home and loads that path. The assert stops the
    /// test at once if loading fails, so every caller starts from an open document. With no
    /// argument, the five-page sample is used.
    /// </summary>
    private static async Task<MainViewModel> LoadAsync(byte[]? pdf = null)
    {
        var vm = new MainViewModel();
        Assert.True(await vm.LoadPdfAsync(TestPdf.Save(pdf ?? Five), null, false));
        return vm;
    }

    /// <summary>Calls a private task of the window as its buttons do.</summary>
    private static Task Call(MainWindow window, string method, params object[] args)
        => (Task)typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, args)!;

    [AvaloniaFact]
    public async Task J37_RotatedPagesTurnInViewerAndBackOnUndo()
    {
        var vm = await LoadAsync();
        // Width of an upright A4 page, kept to compare against after undo.
        var width = vm.Pages[1].WidthPt;

        // Indices are zero-based, so S2 and S3 turn. A quarter turn swaps width and height, so
        // page 1 then reports the A4 height of 842 pt (compared with no decimals), while page 0
        // keeps its width.
        Assert.True(await vm.EditAsync(s => s.RotatePages([1, 2], 90)));
        Assert.Equal(842, vm.Pages[1].WidthPt, 0);
        Assert.Equal(width, vm.Pages[0].WidthPt);
        // Undo restores the earlier content and Pages follows it, so page 1 is upright again.
        await vm.UndoAsync();
        Assert.Equal(width, vm.Pages[1].WidthPt);
    }

    [AvaloniaFact]
    public async Task J38_PagesAreDeletedButNeverAll()
    {
        var vm = await LoadAsync();

        // Zero-based 1 and 3 are S2 and S4, which leaves S1, S3 and S5.
        Assert.True(await vm.EditAsync(s => s.DeletePages([1, 3])));
        Assert.Equal(["S1", "S3", "S5"], Order(vm.Session!.CurrentBytes));
        // Deleting all three remaining pages is refused: EditAsync returns false and the list
        // keeps its three pages. The reason follows the last ": " in the status message, which is
        // why only that tail is compared.
        Assert.False(await vm.EditAsync(s => s.DeletePages([0, 1, 2])));
        Assert.Equal("Es muss mindestens eine Seite übrig bleiben.", vm.StatusMessage.Split(": ").Last());
        Assert.Equal(3, vm.Pages.Count);

        // The last bookmark of its list goes with its page; its entry on a kept page takes its place.
        using var doc = PdfReader.Open(new MemoryStream(Five), PdfDocumentOpenMode.Modify);
        doc.Outlines.Add("S1", doc.Pages[0]);
        // The outline is now S1 on page 0, plus S4 on page 3 with S5 on page 4 as its child.
        doc.Outlines.Add("S4", doc.Pages[3]).Outlines.Add("S5", doc.Pages[4]);
        using var output = new MemoryStream();
        doc.Save(output, false);
        vm = await LoadAsync(output.ToArray());
        // Deleting page 3 takes S4's bookmark with it. Its child S5 moves up to level 0, and its
        // page index drops from 4 to 3 because one page before it is gone.
        Assert.True(await vm.EditAsync(s => s.DeletePages([3])));
        Assert.Equal([("S1", 0, 0), ("S5", 3, 0)], vm.Outline.Select(o => (o.Title, o.PageIndex, o.Level)));
    }

    [AvaloniaFact]
    public async Task J39_ExtractingIsRefusedInDemoModeAndWritesThePagesBehindTheCheck()
    {
        // Asking the window for a save target is refused here: it yields null and leaves a status
        // message that names Demo.
        var (window, vm) = await TestApp.OpenAsync(Five);
        Assert.Null(await (Task<string?>)Call(window, "SaveTargetAsync", vm, "auszug", "pdf", "PDF"));
        Assert.Contains("Demo", vm.StatusMessage);

        var target = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        // The session's own export has no such check. "2, 4" is one-based, so indices 1 and 3 are
        // written and the file holds S2 and S4.
        vm.Session!.ExportPages(PageRange.Parse("2, 4", 5), target);
        Assert.Equal(["S2", "S4"], Order(File.ReadAllBytes(target)));
        window.Close();
    }

    /// <summary>
    /// Text is read against a page count of 5, and zero-based indices come back in ascending order.
    /// An open start or end runs to the first or last page, and 3-1 is read as 1-3. "ungerade"
    /// picks page numbers 1, 3 and 5, and a range end past the count is cut off at page 5.
    /// </summary>
    [Theory]
    [InlineData("1-3, 5", new[] { 0, 1, 2, 4 })]
    [InlineData("4-", new[] { 3, 4 })]
    [InlineData("-2", new[] { 0, 1 })]
    [InlineData("3-1", new[] { 0, 1, 2 })]
    [InlineData("ungerade", new[] { 0, 2, 4 })]
    [InlineData("2-99", new[] { 1, 2, 3, 4 })]
    public void PageRangesAreParsed(string text, int[] expected) => Assert.Equal(expected, PageRange.Parse(text, 5));

    /// <summary>
    /// A single page beyond the count is refused, unlike an overlong range end, and so is text with
    /// no page numbers. ThrowsAny also accepts types derived from FormatException.
    /// </summary>
    [Theory]
    [InlineData("9")]
    [InlineData("abc")]
    public void PageRangesOutsideOrJunkAreRefused(string text)
        => Assert.ThrowsAny<FormatException>(() => PageRange.Parse(text, 5));

    [AvaloniaFact]
    public async Task J40_AMovedPageTakesItsNewPlace()
    {
        var vm = await LoadAsync();

        // Page 4 (S5) goes to index 0, and the other pages each move one place back.
        Assert.True(await vm.EditAsync(s => s.MovePage(4, 0)));

        Assert.Equal(["S5", "S1", "S2", "S3", "S4"], Order(vm.Session!.CurrentBytes));
        // There is still one thumbnail per page after the move.
        Assert.Equal(5, vm.Thumbnails.Count);
        // This is called on the session directly, outside EditAsync. A target of 5 is one past the
        // last index of a five-page document, so it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => vm.Session.MovePage(0, 5));
    }

    [AvaloniaFact]
    public async Task J41_BlankPagesImagesAndPdfsAreInsertedAfterTheCurrentPage()
    {
        // Starts from two pages, S1 and S2.
        var (window, vm) = await TestApp.OpenAsync(TestPdf.Make([("S1", 100, 100)], [("S2", 100, 100)]));
        var png = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".png");
        // The image is index 2 (S3) of the sample rendered at 30 dpi. As a picture it carries no
        // text, so its inserted page reads as an empty string.
        File.WriteAllBytes(png, await new PdfRenderService().RenderPageBytesAsync(Five, 2, dpi: 30));
        var other = TestPdf.Save(TestPdf.Make([("X1", 100, 100)]));
        var rtf = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".rtf");
        // A minimal RTF document whose only text is the word Brief, which becomes the label of its
        // inserted page.
        File.WriteAllText(rtf, @"{\rtf1\ansi Brief\par}");

        // The three files land in list order between S1 and S2, giving S1, X1, the image, Brief,
        // S2.
        await Call(window, "InsertFilesAsync", vm, new List<string> { other, png, rtf }, 1);
        // A blank page at index 0 then comes before S1 and shifts everything by one; it reads as
        // an empty string like the image page.
        Assert.True(await vm.EditAsync(s => s.InsertBlankPage(0)));

        Assert.Equal(["", "S1", "X1", "", "Brief", "S2"], Order(vm.Session!.CurrentBytes));
        window.Close();
    }

    [AvaloniaFact]
    public async Task J42_ACropBoxCutsEveryPage()
    {
        var vm = await LoadAsync();
        // Crop points are fractions of the page; this frame spans 0.1 to 0.6 across and 0.1 to 0.5
        // down.
        var box = new AnnotationData { Kind = AnnotationKind.Crop };
        box.Points.AddRange([new Point(0.1, 0.1), new Point(0.6, 0.5)]);
        // The frame is marked on page 2 only, yet every page is checked afterwards.
        vm.Pages[2].Annotations.Add(box);

        Assert.True(await vm.ApplyCropAsync());

        // Half the A4 width, 0.5 × 595.28 ≈ 297.6 pt, compared to whole points.
        Assert.All(vm.Pages, p => Assert.Equal(0.5 * 595.28, p.WidthPt, 0));
    }

    /// <summary>Marks a crop frame on page 0 around its first word, <paramref name="margin"/> wider, and applies it.</summary>
    private static async Task CropAroundFirstWordAsync(MainViewModel vm, double margin)
    {
        // Word boxes are fractions of the page as shown, so the margin is one too. A margin of 0.3
        // reaches past the left and top edges, since the word starts near 0.17 across.
        var word = new PdfTextService().GetWords(vm.Session!.CurrentBytes, 0)[0];
        var box = new AnnotationData { Kind = AnnotationKind.Crop };
        box.Points.AddRange([new Point(word.X - margin, word.Y - margin), new Point(word.X + word.Width + margin, word.Y + word.Height + margin)]);
        vm.Pages[0].Annotations.Add(box);
        Assert.True(await vm.ApplyCropAsync());
    }

    [AvaloniaFact]
    public async Task J42_ASecondCropAndACropOfATurnedPageKeepTheMarkedText()
    {
        var twice = await LoadAsync(TestPdf.Make([("S1", 100, 100)]));
        // The second frame is taken from the words of the already cropped page, whose coordinates
        // changed with the first crop.
        await CropAroundFirstWordAsync(twice, 0.3);
        await CropAroundFirstWordAsync(twice, 0.05);
        var turned = await LoadAsync(TestPdf.Make([("S1", 100, 100)]));
        // A quarter turn before cropping means the frame is marked in the turned view.
        Assert.True(await turned.EditAsync(s => s.RotatePages([0], 90)));
        await CropAroundFirstWordAsync(turned, 0.05);

        // Both results must still show their text fully inside the page.
        TestPdf.AssertTextOnPage(twice.Session!.CurrentBytes, 0);
        TestPdf.AssertTextOnPage(turned.Session!.CurrentBytes, 0);
    }

    [AvaloniaFact]
    public async Task J43_PagesAreResizedToA3()
    {
        var vm = await LoadAsync();

        // ResizeAll takes the current bytes and returns new ones, which ReplaceContent makes the
        // session's content.
        Assert.True(await vm.EditAsync(s => s.ReplaceContent(new PdfResizeService().ResizeAll(s.CurrentBytes, PageSize.A3.Width, PageSize.A3.Height))));

        // Sizes are rounded to two decimals and then compared with PageSize.A3 as a (width,
        // height) pair.
        Assert.All(vm.Session!.PageSizes(), size => Assert.Equal(PageSize.A3, (Math.Round(size.Width, 2), Math.Round(size.Height, 2))));
        // Resizing keeps the page order and the text.
        Assert.Equal(["S1", "S2", "S3", "S4", "S5"], Order(vm.Session.CurrentBytes));
    }

    [AvaloniaFact]
    public async Task J43_ATurnedPageKeepsItsTextAndOrientation()
    {
        var vm = await LoadAsync(TestPdf.Make([("S1", 100, 100)]));
        // After the quarter turn, the page is landscape.
        Assert.True(await vm.EditAsync(s => s.RotatePages([0], 90)));

        // Resizing to the portrait A4 numbers must not turn the page back: its width stays larger
        // than its height, and its text stays on the page.
        Assert.True(await vm.EditAsync(s => s.ReplaceContent(new PdfResizeService().ResizeAll(s.CurrentBytes, PageSize.A4.Width, PageSize.A4.Height))));

        var (width, height) = vm.Session!.PageSizes()[0];
        Assert.True(width > height);
        TestPdf.AssertTextOnPage(vm.Session.CurrentBytes, 0);
    }

    [AvaloniaFact]
    public async Task J44_MergedFilesFollowInOrderWithTheirChosenPages()
    {
        var vm = await LoadAsync(TestPdf.Make([("A1", 100, 100)]));
        var other = TestPdf.Save(Five);

        // "4-5" of the five-page file gives indices 3 and 4, which are appended after A1 in that
        // order.
        Assert.True(await vm.EditAsync(s => s.AppendPdf(other, PageRange.Parse("4-5", 5))));

        Assert.Equal(["A1", "S4", "S5"], Order(vm.Session!.CurrentBytes));
    }

    [AvaloniaFact]
    public async Task J45_SplitWritesOneFileAGroup()
    {
        var vm = await LoadAsync();
        // A new temporary folder, so files from earlier runs cannot clash with these names.
        var dir = Directory.CreateTempSubdirectory("split").FullName;

        // Each inner list becomes one file named with the prefix and a one-based group number. The
        // returned paths follow the group order, so files[1] holds indices 2 and 3.
        var files = vm.Session!.SplitToFiles([[0, 1], [2, 3], [4]], dir, "teil");

        Assert.Equal(["teil_1.pdf", "teil_2.pdf", "teil_3.pdf"], files.Select(Path.GetFileName));
        Assert.Equal(["S3", "S4"], Order(File.ReadAllBytes(files[1])));
    }

    [AvaloniaFact]
    public async Task J46_StrongCompressionShrinksImagesAndLosslessKeepsThem()
    {
        // A 300 dpi rendering of an A4 page is about 2480 × 3508 pixels, a large image for strong
        // compression to shrink.
        var png = await new PdfRenderService().RenderPageBytesAsync(Five, 0, dpi: 300);
        var path = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".png");
        File.WriteAllBytes(path, png);
        var withImage = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        new PdfExportService().ImagesToPdf([path], withImage);
        var vm = await LoadAsync(File.ReadAllBytes(withImage));
        // Size before any compression; it is the baseline for the last check.
        var before = vm.Session!.CurrentBytes.Length;

        // Lossless compression must leave exactly one image in the file.
        Assert.True(await vm.EditAsync(s => s.Compress(CompressionLevel.Lossless)));
        Assert.Single(PdfObjectService.ListImages(vm.Session.CurrentBytes));
        Assert.True(await vm.EditAsync(s => s.Compress(CompressionLevel.Strong)));
        // After strong compression the file must be less than half its original size. The baseline
        // was taken before the lossless step, and before / 2 is integer division.
        Assert.True(vm.Session.CurrentBytes.Length < before / 2);
    }
}
