/*
 * Checks text reading and signature checking on PDFs built by TestPdf.Make. Words come back as
 * fractions of an A4 page measured from the top left, and lines, search hits and CSV text are all
 * checked against them. The signature test signs with a new self-signed ID in its own folder under
 * Home, then verifies the signed file, a copy with one changed byte and an unsigned file.
 */
using PeDeF.Core;

namespace PeDeF.Tests;

public class PdfTextServiceTests
{
    /// <summary>
    /// Page 0 has two texts on the same y of 200, at x 100 and 400, to test line grouping and
    /// columns. Page 1 holds one phrase at y 421 of 842.
    /// </summary>
    private static readonly byte[] Pdf = TestPdf.Make(
        [("Erste Zeile", 100, 100), ("Umsatz", 100, 200), ("4711", 400, 200)],
        [("Noch eine Zeile", 100, 421)]);

    [Fact]
    public void WordsAndLinesComeBackNormalizedFromTheTopLeft()
    {
        var words = new PdfTextService().GetWords(Pdf, 0);
        var word = Assert.Single(words, w => w.Text == "Umsatz");
        Assert.InRange(word.X, 100 / 595.0 - 0.01, 100 / 595.0 + 0.01);
        Assert.InRange(word.Y + word.Height, 200 / 842.0 - 0.01, 200 / 842.0 + 0.01);

        var lines = PdfTextService.GroupIntoLines(words);
        Assert.Equal(["Erste Zeile", "Umsatz 4711"], lines.Select(l => l.Text));
    }

    [Fact]
    public void SearchFindsHitsOnEveryPageAndNoneForAMissingWord()
    {
        var service = new PdfTextService();

        // Search ignores case: "zeile" finds "Zeile" on both pages.
        var hits = service.Search(Pdf, "zeile");

        Assert.Equal([0, 1], hits.Select(h => h.PageIndex));
        Assert.All(hits, h => Assert.InRange(h.Y, 0, 1));
        Assert.Single(service.Search(Pdf, "eine zeile"));
        Assert.Empty(service.Search(Pdf, "Gewinn"));
    }

    [Fact]
    public void FindLineAtHitsOnlyInsideALine()
    {
        var service = new PdfTextService();

        // The point lies five points above the drawn y of 421, inside the line's height.
        var line = service.FindLineAt(Pdf, 1, 120 / 595.0, 416 / 842.0);

        Assert.Equal("Noch eine Zeile", line?.Text);
        Assert.InRange(line!.Value.FontSize, 13, 15);
        Assert.Null(service.FindLineAt(Pdf, 1, 0.5, 0.9));
    }

    [Fact]
    public void BookmarksComeBackWithTheirPagesAndLevels()
    {
        var pdf = PdfOutlineService.AddBookmark(PdfOutlineService.AddBookmark(Pdf, 0, "Anfang"), 1, "Ende");

        var outline = new PdfTextService().GetOutline(pdf);

        Assert.Equal([new OutlineItem("Anfang", 0, 0), new OutlineItem("Ende", 1, 0)], outline);
    }

    [Fact]
    public void ExtractedTextKeepsTableColumnsApart()
    {
        var csv = TextTableService.ToCsv(new PdfTextService().ExtractText(Pdf));

        Assert.Contains("Umsatz,4711", csv);
        Assert.Contains("Erste Zeile", csv);
    }
}

public class PdfSignatureVerifierTests
{
    [Fact]
    public void ASignedDocumentIsValidUntilAByteChanges()
    {
        var store = new DigitalIdStore(Path.Combine(TestPdf.Home, "ids-" + Guid.NewGuid().ToString("N")));
        var id = store.CreateSelfSigned(new DigitalIdRequest("Erika Muster"), "geheim");
        var signed = PdfSignatureService.Sign(TestPdf.Make([("Vertrag", 100, 100)]), store.Read(id), "geheim",
            new SignatureInfo(Reason: "Zustimmung"));

        var check = Assert.Single(PdfSignatureVerifier.Verify(signed));
        Assert.True(check.Valid);
        Assert.Equal("Erika Muster", check.Signer);
        Assert.Equal("Zustimmung", check.Reason);
        Assert.False(check.CertificateTrusted);

        var changed = (byte[])signed.Clone();
        // The signature value is stored as hex digits, which never include 'V'. Changing the first
        // 'V' from offset 200 on therefore alters signed bytes.
        int at = Array.IndexOf(changed, (byte)'V', 200);
        changed[at] = (byte)'W';
        Assert.False(Assert.Single(PdfSignatureVerifier.Verify(changed)).IntegrityOk);

        Assert.Empty(PdfSignatureVerifier.Verify(TestPdf.Make([("Vertrag", 100, 100)])));
    }
}
