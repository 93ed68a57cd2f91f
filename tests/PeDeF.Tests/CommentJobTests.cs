/*
 * Drives comments, stamps, text edits, embedded images, links, attachments, page marks, region
 * capture with OCR and redaction through MainViewModel and MainWindow, checking results by reading
 * the saved PDF bytes back with PdfTextService, PdfObjectService, PdfLinkService or a rendered
 * bitmap. Most tests load the shared two-page fixture through LoadAsync; UI tests open a headless
 * window with TestApp and wait with TestApp.Until for asynchronous loading to finish. Positions
 * passed to the view model are fractions of the page width and height, not points. Private
 * MainWindow helpers are reached by reflection.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PeDeF.Core;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J17–J28: comments, stamps, links, attachments, page marks and redaction.</summary>
public class CommentJobTests
{
    /// <summary>
    /// Two pages, one word line each; the first page's line is the one edited, captured and
    /// redacted below.
    /// </summary>
    private static readonly byte[] Pdf = TestPdf.Make([("Vertrag über Umsatz", 100, 100)], [("Anhang", 100, 100)]);

    private static async Task<MainViewModel> LoadAsync(byte[]? pdf = null)
    {
        var vm = new MainViewModel();
        // The bytes are written to a file first because LoadPdfAsync opens from a path.
        Assert.True(await vm.LoadPdfAsync(TestPdf.Save(pdf ?? Pdf), null, false));
        return vm;
    }

    /// <summary>
    /// A two-point shape from (0.2, 0.2) to (0.4, 0.3) in page fractions; kind, colour and optional
    /// text can be overridden.
    /// </summary>
    private static Annotation Box(string colour = "#E00000", AnnotationKind kind = AnnotationKind.Rectangle, string? text = null)
        => new(kind, [new InkPoint(0.2, 0.2), new InkPoint(0.4, 0.3)], colour, 2, 1, text);

    [AvaloniaFact]
    public async Task J17_AMarkIsListedWithItsStyleAndUndoRemovesIt()
    {
        var vm = await LoadAsync();

        Assert.True(await vm.AddCommentAsync(0, Box("#1D4ED8")));

        var comment = Assert.Single(vm.Comments);
        Assert.Equal("#1D4ED8", comment.Info.Shape.ColorHex);
        Assert.Equal(AnnotationKind.Rectangle, comment.Info.Shape.Kind);
        // Undo reverts the document edit, so the list rebuilt from it is empty again.
        await vm.UndoAsync();
        Assert.Empty(vm.Comments);
    }

    [AvaloniaFact]
    public async Task J18_SelectedTextIsMarkedAsAHighlightCarryingTheText()
    {
        var vm = await LoadAsync();
        // Selecting all words of page 0 makes SelectedText their joined text.
        vm.SetTextSelection(vm.Pages[0], vm.WordsOf(0));
        Assert.Equal("Vertrag über Umsatz", vm.SelectedText);

        await MainWindow.MarkSelectionAsync(vm, vm.Pages[0], AnnotationKind.AreaHighlight);

        var mark = Assert.Single(vm.Comments);
        Assert.Equal(AnnotationKind.AreaHighlight, mark.Info.Shape.Kind);
        Assert.Equal("Vertrag über Umsatz", mark.Info.Contents);
    }

    [AvaloniaFact]
    public async Task J19_CommentsAreEditedFilteredMovedAndDeleted()
    {
        var vm = await LoadAsync();
        await vm.AddCommentAsync(0, Box(), "erster");
        await vm.AddCommentAsync(1, Box(), "zweiter");

        Assert.True(await vm.UpdateCommentAsync(vm.Comments[0], "geändert", "#16A34A"));
        Assert.Equal(("geändert", "#16A34A"), (vm.Comments[0].Info.Contents, vm.Comments[0].Info.ColorHex));
        Assert.True(await vm.SetCommentBoundsAsync(vm.Comments[0], new Rect(0.5, 0.5, 0.2, 0.1)));
        // X is compared to two decimal places because bounds pass through PDF points and back.
        Assert.Equal(0.5, vm.Comments[0].Bounds.X, 2);
        // The filter matches on contents, so "zweit" leaves only the second comment.
        vm.CommentFilter = "zweit";
        Assert.Single(vm.Comments);
        // Clearing the filter shows both again before the first is deleted.
        vm.CommentFilter = null;
        Assert.True(await vm.DeleteCommentsAsync([vm.Comments[0]]));
        Assert.Equal("zweiter", Assert.Single(vm.Comments).Info.Contents);
        Assert.True(await vm.DeleteAllCommentsAsync());
        Assert.False(vm.HasComments);
    }

    [AvaloniaFact]
    public async Task J20_FlattenedCommentsLeaveTheList()
    {
        var vm = await LoadAsync();
        await vm.AddCommentAsync(0, Box(kind: AnnotationKind.TextBox, text: "Eingebrannt"));

        // Flattening burns the text box into page content, so it leaves the comment list but stays
        // readable as text.
        Assert.True(await vm.FlattenAsync(null!, includeFormFields: true));

        Assert.Empty(vm.Comments);
        Assert.Contains("Eingebrannt", new PdfTextService().ExtractText(vm.Session!.CurrentBytes));
    }

    [AvaloniaFact]
    public async Task J21_AnArmedStampIsPlacedByTheNextClick()
    {
        var (window, vm) = await TestApp.OpenAsync(Pdf);
        // The stamp's three lines are joined with newlines; the second value is its colour.
        vm.PendingStamp = ("GEPRÜFT\nAbt. QS\n15.12.2026", "#16A34A");
        vm.ActiveTool = AnnotationTool.Stamp;
        var overlay = window.GetVisualDescendants().OfType<AnnotationOverlay>().First(o => o.Interactive);
        // The click point is 50% across and 20% down the interactive overlay, converted into
        // window coordinates for the headless mouse.
        var at = overlay.TranslatePoint(new Point(overlay.Bounds.Width * 0.5, overlay.Bounds.Height * 0.2), window)!.Value;

        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Placing the stamp is asynchronous, so the test waits until it is listed and loading has
        // finished.
        await TestApp.Until(() => vm.Comments.Count == 1 && !vm.IsLoading);

        Assert.Equal(AnnotationKind.Stamp, vm.Comments[0].Info.Shape.Kind);
        // Flattened, the stamp's three lines read back one under another.
        Assert.True(await vm.FlattenAsync(null!, includeFormFields: false));
        Assert.Contains("GEPRÜFT\nAbt. QS\n15.12.2026\n", new PdfTextService().ExtractText(vm.Session!.CurrentBytes));
        window.Close();
    }

    [Fact]
    public void StoredStampsAreKeptOnceAndComposedWithTheirDate()
    {
        // A unique folder per run keeps stamps from earlier runs out of the count.
        var store = new StampStore(Path.Combine(TestPdf.Home, "stamps-" + Guid.NewGuid()));
        var stamp = new TextStamp("Erledigt", "#16A34A", Line2: "Buchhaltung", WithDate: true);
        store.AddText(stamp);
        // Adding an identical stamp a second time does not create a duplicate.
        store.AddText(stamp);

        Assert.Single(store.TextStamps());
        // Compose puts the lines under one another and appends the given day's date as
        // day.month.year; the time of day is dropped.
        Assert.Equal("Erledigt\nBuchhaltung\n01.05.2026", stamp.Compose(new DateTime(2026, 5, 1, 8, 30, 0)));
        // The label joins the parts with " · " and shows the word Datum in place of an actual
        // date.
        Assert.Equal("Erledigt · Buchhaltung · Datum", MainWindow.StampLabel(stamp));
        store.RemoveText(stamp);
        Assert.Empty(store.TextStamps());
    }

    [AvaloniaFact]
    public async Task J22_AnEditedLineShowsTheNewText()
    {
        var vm = await LoadAsync();
        // The word drawn at (100, 100) points is found by the page fractions 110/595 ≈ 0.185 and
        // 95/842 ≈ 0.113.
        var line = vm.FindTextLine(0, 110 / 595.0, 95 / 842.0);
        Assert.Equal("Vertrag über Umsatz", line?.Text);

        // The last argument is the colour of the cover laid over the old text.
        Assert.True(await vm.ApplyTextEditAsync(0, line!.Value, "Neuer Text", "#FFFFFF"));

        // The old text stays under the cover; the new words are drawn on the line.
        var words = new PdfTextService().GetWords(vm.Session!.CurrentBytes, 0).Select(w => w.Text);
        Assert.Contains("Neuer", words);
        Assert.Contains("Text", words);

        // On a turned page the new word takes the old one's place, turned with the page, and covers it.
        Assert.True(await vm.EditAsync(s => s.RotatePages([1], 90)));
        var old = Assert.Single(new PdfTextService().GetWords(vm.Session!.CurrentBytes, 1));
        // The line is looked up at the centre of the old word's box.
        var turned = vm.FindTextLine(1, old.X + old.Width / 2, old.Y + old.Height / 2);
        Assert.True(await vm.ApplyTextEditAsync(1, turned!.Value, "Beilage", "#FFFFFF"));
        var edited = new PdfTextService().GetWords(vm.Session!.CurrentBytes, 1).Single(w => w.Text == "Beilage");
        // Within 0.01 of the page size, the new word starts where the old one did.
        Assert.Equal(old.X, edited.X, 0.01);
        Assert.Equal(old.Y, edited.Y, 0.01);
        using var shown = TestPdf.Render(vm.Session.CurrentBytes, 1);
        // Every pixel in the old word's box must be light (red channel at least 128), except rows
        // no further than one pixel below the new word's bottom edge, where the new glyphs
        // themselves are drawn.
        for (int y = (int)(old.Y * shown.Height); y < (old.Y + old.Height) * shown.Height; y++)
            for (int x = (int)(old.X * shown.Width); x < (old.X + old.Width) * shown.Width; x++)
                Assert.True(shown.GetPixel(x, y).Red >= 128 || y <= (edited.Y + edited.Height) * shown.Height + 1, $"dark at {x},{y}");

        // On a /Rotate 90 page whose text reads upright, the new text reads upright in the old place.
        using var doc = PdfReader.Open(new MemoryStream(TestPdf.Make([])), PdfDocumentOpenMode.Modify);
        doc.Pages[0].Rotate = 90;
        using (var gfx = XGraphics.FromPdfPage(doc.Pages[0]))
        {
            // Drawing through the page's own transform puts the text upright on screen although
            // the page carries /Rotate 90.
            gfx.MultiplyTransform(PageSpace.Of(doc.Pages[0]).ToGraphics(doc.Pages[0].Height.Point));
            gfx.DrawString("Golf", new XFont("LiberationSans", 14), XBrushes.Black, 100, 100);
        }
        var upright = new MemoryStream();
        doc.Save(upright, false);
        vm = await LoadAsync(upright.ToArray());
        var golf = Assert.Single(new PdfTextService().GetWords(vm.Session!.CurrentBytes, 0));
        var golfLine = vm.FindTextLine(0, golf.X + golf.Width / 2, golf.Y + golf.Height / 2);
        Assert.True(await vm.ApplyTextEditAsync(0, golfLine!.Value, "Golfclub", "#FFFFFF"));
        var club = new PdfTextService().GetWords(vm.Session!.CurrentBytes, 0).Single(w => w.Text == "Golfclub");
        // Fractions times 842 and 595 give the word's size in points on the turned page, which is
        // 842 wide and 595 tall; wider than tall means it reads horizontally.
        Assert.True(club.Width * 842 > club.Height * 595, club.ToString());
        Assert.Equal(golf.X, club.X, 0.01);
        Assert.Equal(golf.Y, club.Y, 0.01);
    }

    [AvaloniaFact]
    public async Task J22_TheCoverTakesThePapersColourBesideALineUpATurnedPage()
    {
        var vm = await LoadAsync(TestPdf.Make([("Zeile ████", 100, 100)]));
        Assert.True(await vm.EditAsync(s => s.RotatePages([0], 270)));
        // Waits until the page image is rendered wider than tall, so the sample is taken from the
        // turned rendering.
        await TestApp.Until(() => vm.Pages[0].Image is { } image && image.PixelSize.Width > image.PixelSize.Height);
        var word = new PdfTextService().GetWords(vm.Session!.CurrentBytes, 0).Single(w => w.Text == "Zeile");
        var line = vm.FindTextLine(0, word.X + word.Width / 2, word.Y + word.Height / 2)!.Value;

        // SampleBackground is private and static, so it is called by reflection with the page
        // image and the line.
        var sample = typeof(MainWindow).GetMethod("SampleBackground", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Beside the line only paper is seen, so the cover colour must be white even though the
        // text itself contains dark block characters.
        Assert.Equal("#FFFFFF", sample.Invoke(null, [vm.Pages[0].Image, line]));
    }

    [AvaloniaFact]
    public async Task J23_AnEmbeddedImageIsMovedOutOfItsClipAndDeleted()
    {
        using var black = new SkiaSharp.SKBitmap(10, 10);
        black.Erase(SkiaSharp.SKColors.Black);
        var png = black.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
        using var doc = PdfReader.Open(new MemoryStream(Pdf), PdfDocumentOpenMode.Modify);
        using (var gfx = XGraphics.FromPdfPage(doc.Pages[0]))
        {
            // The clip rectangle (90, 290, 120, 160) is only slightly larger than the 100 × 140
            // image at (100, 300), so the image starts inside it.
            gfx.IntersectClip(new XRect(90, 290, 120, 160));
            gfx.DrawImage(XImage.FromStream(new MemoryStream(png)), 100, 300, 100, 140);
        }
        var withImage = new MemoryStream();
        doc.Save(withImage, false);
        var vm = await LoadAsync(withImage.ToArray());
        vm.ActiveTool = AnnotationTool.EditObject;
        // Objects are only listed once the edit-object tool is active and the refresh has run.
        await vm.RefreshObjectsAsync();
        var image = Assert.Single(vm.Pages[0].Objects);

        // Moving to (0.5, 0.5) places the image outside the original clip.
        Assert.True(await vm.MoveObjectAsync(image, new Rect(0.5, 0.5, image.Width, image.Height)));
        var moved = Assert.Single(PdfObjectService.ListImages(vm.Session!.CurrentBytes));
        Assert.Equal(0.5, moved.X, 2);
        using (var page = TestPdf.Render(vm.Session.CurrentBytes, 0))
            Assert.Equal(SkiaSharp.SKColors.Black, page.GetPixel(page.Width / 2 + 20, page.Height / 2 + 20));
        Assert.True(await vm.DeleteObjectAsync(moved));
        Assert.Empty(PdfObjectService.ListImages(vm.Session.CurrentBytes));

        // Two pages that draw the picture through one shared resource dictionary: the other page keeps it.
        using var shared = new PdfDocument();
        var picture = XImage.FromStream(new MemoryStream(png));
        for (int i = 0; i < 2; i++)
            using (var gfx = XGraphics.FromPdfPage(shared.AddPage())) gfx.DrawImage(picture, 100, 300, 100, 140);
        // Registering the resources as an indirect object lets both pages point at the same
        // dictionary.
        shared.Internals.AddObject(shared.Pages[0].Resources);
        shared.Pages[1].Elements["/Resources"] = shared.Pages[0].Elements["/Resources"] = shared.Pages[0].Resources.Reference;
        var sharedBytes = new MemoryStream();
        shared.Save(sharedBytes, false);
        // Deleting image 0 on page 0 leaves exactly one image, and it is on page 1, so the shared
        // picture was not removed from the other page.
        Assert.Equal(1, Assert.Single(PdfObjectService.ListImages(PdfObjectService.DeleteImage(sharedBytes.ToArray(), 0, 0))).PageIndex);
    }

    [AvaloniaFact]
    public async Task J24_LinksAreAddedRetargetedAndRemoved()
    {
        var vm = await LoadAsync();

        Assert.True(await vm.AddLinkAsync(0, new LinkRect(0.1, 0.1, 0.3, 0.05, "https://example.org/")));
        var link = Assert.Single(PdfLinkService.List(vm.Session!.CurrentBytes));
        Assert.Equal("https://example.org/", link.Target);
        // The target "page:2" is one-based, while TargetPage is a zero-based index, hence 1.
        Assert.True(await vm.SetLinkTargetAsync(link, "page:2"));
        link = Assert.Single(PdfLinkService.List(vm.Session.CurrentBytes));
        Assert.Equal(1, link.TargetPage);
        Assert.True(await vm.RemoveLinkAsync(link));
        Assert.Empty(PdfLinkService.List(vm.Session.CurrentBytes));
    }

    [AvaloniaFact]
    public async Task J25_AnAttachmentIsListedAndComesBackByteIdentical()
    {
        var vm = await LoadAsync();
        // The content includes 0 and 255 so that any text conversion of the bytes would show up as
        // a mismatch.
        byte[] content = [1, 2, 3, 0, 255, 42];

        Assert.True(await vm.AddAttachmentAsync("daten.bin", content));

        var attachment = Assert.Single(vm.Attachments);
        Assert.Equal(("daten.bin", 6L), (attachment.Name, attachment.Size));
        Assert.Equal(content, vm.ExtractAttachment(attachment));
        Assert.True(await vm.DescribeAttachmentAsync(attachment, "Rohdaten"));
        Assert.Equal("Rohdaten", Assert.Single(vm.Attachments).Description);
        Assert.True(await vm.DeleteAttachmentAsync(vm.Attachments[0]));
        Assert.False(vm.HasAttachments);
    }

    [Fact]
    public void J26_PageMarksAreAddedAndRemovedAgain()
    {
        var marked = PdfPageMarkService.AddWatermark(Pdf, new WatermarkOptions("ENTWURF"));
        Assert.True(PdfPageMarkService.Has(marked, PageMarkKind.Watermark));
        Assert.False(PdfPageMarkService.Has(marked, PageMarkKind.PageNumber));
        var service = new PdfTextService();
        // The watermark adds text, so the extracted text changes.
        Assert.NotEqual(service.ExtractText(Pdf), service.ExtractText(marked));

        var removed = PdfPageMarkService.Remove(marked, PageMarkKind.Watermark);
        Assert.False(PdfPageMarkService.Has(removed, PageMarkKind.Watermark));
        // After removal the extracted text matches the unmarked document exactly.
        Assert.Equal(service.ExtractText(Pdf), service.ExtractText(removed));
    }

    [Fact]
    public void J26_TextShowsThroughAnImageWatermarkAtLowOpacity()
    {
        using var white = new SkiaSharp.SKBitmap(10, 10);
        white.Erase(SkiaSharp.SKColors.White);
        // The text sits near the middle of the page, where the watermark image is placed.
        var centre = TestPdf.Make([("Mitte", 260, 425)]);

        // A plain white image would hide the text completely if drawn opaque.
        var marked = PdfPageMarkService.AddWatermark(centre, new WatermarkOptions(Image: white.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray(), ImageScale: 1));

        using var page = TestPdf.Render(marked, 0);
        // Some pixel with a red channel below 100 means the dark text shows through the white
        // image.
        Assert.Contains(page.Pixels, p => p.Red < 100);
    }

    /// <summary>
    /// Letters run on after z as aa, ab, so 28 gives "ab"; 1994 uses the subtractive forms CM, XC
    /// and IV.
    /// </summary>
    [Theory]
    [InlineData(PageNumberStyle.Arabic, 14, "14")]
    [InlineData(PageNumberStyle.RomanLower, 14, "xiv")]
    [InlineData(PageNumberStyle.RomanUpper, 1994, "MCMXCIV")]
    [InlineData(PageNumberStyle.LetterLower, 28, "ab")]
    [InlineData(PageNumberStyle.LetterUpper, 3, "C")]
    public void PageNumbersAreFormattedInEachStyle(PageNumberStyle style, int number, string expected)
        => Assert.Equal(expected, PdfPageMarkService.FormatNumber(number, style));

    [AvaloniaFact]
    public async Task J27_ACapturedRegionIsRenderedAndItsTextRecognised()
    {
        var (window, vm) = await TestApp.OpenAsync(Pdf);
        // The area is given in page fractions and covers the first page's text line.
        var area = new Rect(0.1, 0.08, 0.6, 0.06);

        // RenderRegionAsync is private and static; the reflected call returns a task that yields
        // PNG bytes or null.
        var png = await (Task<byte[]?>)typeof(MainWindow).GetMethod("RenderRegionAsync", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, [vm, vm.Pages[0], area])!;
        // Tesseract runs with German and English language data together.
        using var ocr = new TesseractOcrEngine("deu+eng");

        Assert.Contains(ocr.Recognize(png!), w => w.Text == "Umsatz");
        // Besides OCR, the words inside the same area grouped into lines give back the line's full
        // text.
        Assert.Equal("Vertrag über Umsatz", Assert.Single(PdfTextService.GroupIntoLines(vm.WordsIn(0, area))).Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task J28_RedactionBurnsInTheAreaAndLeavesOtherPages()
    {
        var vm = await LoadAsync();
        var box = new AnnotationData { Kind = AnnotationKind.Redact };
        // The two points are opposite corners of the redaction box on page 0, which covers the
        // line "Vertrag über Umsatz".
        box.Points.AddRange([new Point(0.1, 0.08), new Point(0.6, 0.14)]);
        vm.Pages[0].Annotations.Add(box);

        Assert.True(await vm.ApplyRedactionsAsync());

        var text = new PdfTextService().ExtractText(vm.Session!.CurrentBytes);
        Assert.DoesNotContain("Vertrag", text);
        // Page 1's text stays because the box was added only to page 0.
        Assert.Contains("Anhang", text);
    }
}
