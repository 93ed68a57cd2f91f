namespace PeDeF.Core;

/// <summary>Ein erkanntes Wort mit Position und Größe.</summary>
public readonly record struct OcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>Eine Texterkennung: findet die Wörter auf einem Seitenbild.</summary>
public interface IOcrEngine
{
    IReadOnlyList<OcrWord> Recognize(byte[] pngImage);
}
