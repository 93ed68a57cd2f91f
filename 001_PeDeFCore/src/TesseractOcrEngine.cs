using Tesseract;

namespace PeDeF.Core;

/// <summary>
/// <see cref="IOcrEngine"/> auf Basis der Tesseract-OCR-Bibliothek
/// (<c>Tesseract</c>).
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine, IDisposable
{
    private readonly TesseractEngine _engine;

    /// <param name="language">
    /// Sprache der Trainingsdaten (Dateiname ohne .traineddata), z. B.
    /// "eng" (Englisch) oder "deu" (Deutsch).
    /// </param>
    /// <param name="tessdataPath">
    /// Ordner mit den .traineddata-Dateien; Standard: "tessdata" neben der Anwendung.
    /// </param>
    public TesseractOcrEngine(string language = "eng", string? tessdataPath = null)
    {
        var path = tessdataPath
            ?? Path.Combine(AppContext.BaseDirectory, "tessdata");
        // One engine is reused for every page and released by Dispose.
        _engine = new TesseractEngine(path, language, EngineMode.Default);
    }

    public IReadOnlyList<OcrWord> Recognize(byte[] pngImage)
    {
        using var pix = Pix.LoadFromMemory(pngImage);
        using var page = _engine.Process(pix);
        // Doubles, so the divisions below are not integer divisions.
        double w = pix.Width, h = pix.Height;

        var words = new List<OcrWord>();
        using var iter = page.GetIterator();
        iter.Begin();
        do
        {
            // Inside do-while, continue still reaches the Next call, so skipping an element still
            // advances the iterator.
            if (!iter.TryGetBoundingBox(PageIteratorLevel.Word, out var rect)) continue;
            var text = iter.GetText(PageIteratorLevel.Word)?.Trim() ?? string.Empty;
            if (text.Length == 0) continue;
            // Positions are fractions of the image size. For example, X1 = 300 on a
            // 1200-pixel-wide image gives 0.25.
            var nx = rect.X1 / w;
            var ny = rect.Y1 / h;   // y=0 liegt oben
            words.Add(new OcrWord(text, nx, ny, rect.Width / w, rect.Height / h));
        } while (iter.Next(PageIteratorLevel.Word));

        return words;
    }

    public void Dispose() => _engine.Dispose();
}
