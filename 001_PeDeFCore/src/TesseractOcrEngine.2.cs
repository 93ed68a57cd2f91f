using TesseractCSharp;

namespace PeDeF.Core;

/// <summary>
/// Lokale OCR mit Tesseract. Die Sprache wird einmalig beim Erzeugen gesetzt (<c>eng</c>, <c>deu</c>,
/// <c>eng+deu</c>).
/// </summary>
public sealed class TesseractOcrEngine : IOcrEngine, IDisposable
{
    private readonly TesseractEngine _engine;

    /// <summary>Ohne Pfad werden die Sprachdaten im Ordner <c>tessdata</c> neben dem Programm gesucht.</summary>
    public TesseractOcrEngine(string language = "eng", string? tessdataPath = null)
    {
        string data = tessdataPath ?? Path.Combine(AppContext.BaseDirectory, "tessdata");
        // The language string is passed through unchanged; a missing data file for it makes the
        // constructor throw.
        _engine = new(data, language, EngineMode.Default);
    }

    public IReadOnlyList<OcrWord> Recognize(byte[] pngImage)
    {
        using Pix pix = Pix.LoadFromMemory(pngImage);
        using Page page = _engine.Process(pix);

        // The image size converts pixel boxes into fractions of the page; a 1000-pixel-wide page
        // turns X1 = 250 into 0.25.
        double width = pix.Width, height = pix.Height;
        var words = new List<OcrWord>();

        using ResultIterator iter = page.GetIterator();

        iter.Begin();
        do
        {
            // Iterator positions without a word box are skipped, as are words whose text is empty
            // after trimming.
            if (iter.TryGetBoundingBox(PageIteratorLevel.Word, out Rect r))
            {
                string? text = (iter.GetText(PageIteratorLevel.Word) ?? string.Empty).Trim();
                if (text.Length > 0)
                    words.Add(new OcrWord(text, r.X1 / width, r.Y1 / height, r.Width / width, r.Height / height));   // BoundingBox in Größenanteile der Seite.
            }
        }
        while (iter.Next(PageIteratorLevel.Word));
        return words;
    }

    public void Dispose() => _engine.Dispose();
}
