/*
 * Exercises core services with no window: page numbers stamped on a two-page PDF and read back as
 * text, license keys created with one key pair and checked against its public key, and Tesseract
 * word recognition on a rendered page with normalized coordinates.
 */
using PeDeF.Core;
using PeDeF.Core.Licensing;

namespace PeDeF.Tests;

public class CoreTests
{
    [Fact]
    public void PageNumbersAreDrawnWithTheEmbeddedFonts()
    {
        // The format gets the page number for {0} and the page count for {1}, so the two pages
        // read "Seite 1 von 2" and "Seite 2 von 2"; extracting them shows the numbers were drawn
        // as readable text.
        var pdf = PdfPageMarkService.AddPageNumbers(TestPdf.Make([], []), new PageNumberOptions(Format: "Seite {0} von {1}"));

        var text = new PdfTextService().ExtractText(pdf);

        Assert.Contains("Seite 1 von 2", text);
        Assert.Contains("Seite 2 von 2", text);
    }

    [Fact]
    public void LicenseValidationRefusesForeignAndExpiredKeys()
    {
        var (publicKey, privateKey) = LicenseService.GenerateKeyPair();
        var (_, otherPrivateKey) = LicenseService.GenerateKeyPair();
        var info = new LicenseInfo("Erika Muster", "erika@example.org", 1, DateTime.UtcNow);

        Assert.NotNull(LicenseService.Validate(LicenseService.CreateLicense(info, privateKey), publicKey));
        // A license signed with another private key, one that expired yesterday, or a string that
        // is no license at all each give null.
        Assert.Null(LicenseService.Validate(LicenseService.CreateLicense(info, otherPrivateKey), publicKey));
        Assert.Null(LicenseService.Validate(
            LicenseService.CreateLicense(info with { ExpiresUtc = DateTime.UtcNow.AddDays(-1) }, privateKey), publicKey));
        Assert.Null(LicenseService.Validate("ABCDEF-GHIJKL", publicKey));
    }

    [Fact]
    public async Task TesseractFindsTheWordsOfARenderedPage()
    {
        var pdf = TestPdf.Make([("Hello", 100, 150), ("Tesseract", 300, 150)]);
        var png = await new PdfRenderService().RenderPageBytesAsync(pdf, 0, dpi: 200);

        using var engine = new TesseractOcrEngine("eng");
        var words = engine.Recognize(png);

        var hello = Assert.Single(words, w => w.Text == "Hello");
        Assert.Contains(words, w => w.Text == "Tesseract");
        // The word drawn at x 100 on a 595-pt-wide page should start at about 0.168 of the width,
        // give or take 0.02.
        Assert.InRange(hello.X, 100 / 595.0 - 0.02, 100 / 595.0 + 0.02);
        Assert.All(words, w => Assert.True(w.X is >= 0 and <= 1 && w.Y is >= 0 and <= 1));
    }
}
