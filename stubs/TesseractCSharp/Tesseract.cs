// Stand-in for the TesseractCSharp package (a .NET wrapper of the Tesseract OCR library), which no
// package registry reachable here serves. It keeps only the members PeDeF.Core.TesseractOcrEngine
// calls and does the real recognition by running the system's `tesseract` program (Debian
// tesseract-ocr) on the image and reading the words from its TSV output.
using System.Diagnostics;
using System.Globalization;

namespace TesseractCSharp;

public enum EngineMode { Default }

public enum PageIteratorLevel { Word }

/// <summary>A word's box in image pixels, origin top left.</summary>
public readonly struct Rect
{
    public Rect(int x1, int y1, int width, int height) { X1 = x1; Y1 = y1; Width = width; Height = height; }
    public int X1 { get; }
    public int Y1 { get; }
    public int Width { get; }
    public int Height { get; }
}

/// <summary>A PNG image to recognize.</summary>
public sealed class Pix : IDisposable
{
    private Pix(byte[] png, int width, int height) { Png = png; Width = width; Height = height; }

    internal byte[] Png { get; }
    public int Width { get; }
    public int Height { get; }

    public static Pix LoadFromMemory(byte[] data)
    {
        // The PNG signature is followed by the IHDR chunk, whose first two fields are the size.
        if (data.Length < 24 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G')
            throw new ArgumentException("Only PNG images are supported.", nameof(data));
        static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
        return new Pix(data, BigEndian(data, 16), BigEndian(data, 20));
    }

    public void Dispose() { }
}

public sealed class TesseractEngine : IDisposable
{
    private readonly string _datapath;
    private readonly string _language;

    public TesseractEngine(string datapath, string language, EngineMode mode)
    {
        // Like the library, refuse a data folder that lacks one of the languages ("deu+eng").
        foreach (var part in language.Split('+', StringSplitOptions.RemoveEmptyEntries))
            if (!File.Exists(Path.Combine(datapath, part + ".traineddata")))
                throw new InvalidOperationException($"Failed to initialise tesseract engine: {part}.traineddata not found in {datapath}.");
        _datapath = datapath;
        _language = language;
    }

    public Page Process(Pix pix)
    {
        var image = Path.Combine(Path.GetTempPath(), "pedef-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(image, pix.Png);
        try
        {
            var start = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { image, "stdout", "--tessdata-dir", _datapath, "-l", _language, "-c", "tessedit_create_tsv=1" })
                start.ArgumentList.Add(arg);
            using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("tesseract did not start.");
            var errors = process.StandardError.ReadToEndAsync();
            var tsv = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("tesseract failed: " + errors.Result.Trim());
            return new Page(ParseWords(tsv));
        }
        finally
        {
            File.Delete(image);
        }
    }

    /// <summary>Rows of level 5 are words: level page block par line word left top width height conf text.</summary>
    private static List<(Rect Box, string Text)> ParseWords(string tsv)
    {
        var words = new List<(Rect, string)>();
        foreach (var line in tsv.Split('\n').Skip(1))
        {
            var cells = line.TrimEnd('\r').Split('\t');
            if (cells.Length < 12 || cells[0] != "5") continue;
            int Cell(int i) => int.Parse(cells[i], CultureInfo.InvariantCulture);
            words.Add((new Rect(Cell(6), Cell(7), Cell(8), Cell(9)), cells[11]));
        }
        return words;
    }

    public void Dispose() { }
}

public sealed class Page : IDisposable
{
    private readonly List<(Rect Box, string Text)> _words;

    internal Page(List<(Rect Box, string Text)> words) => _words = words;

    public ResultIterator GetIterator() => new(_words);

    public void Dispose() { }
}

public sealed class ResultIterator : IDisposable
{
    private readonly List<(Rect Box, string Text)> _words;
    private int _index;

    internal ResultIterator(List<(Rect Box, string Text)> words) => _words = words;

    public void Begin() => _index = 0;

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect rect)
    {
        rect = _index < _words.Count ? _words[_index].Box : default;
        return _index < _words.Count;
    }

    public string? GetText(PageIteratorLevel level) => _index < _words.Count ? _words[_index].Text : null;

    public bool Next(PageIteratorLevel level) => ++_index < _words.Count;

    public void Dispose() { }
}
