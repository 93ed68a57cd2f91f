using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace PeDeF.Core;

/// <summary>Ein Wort mit seiner Lage in PDF-Punkten (Ursprung unten links, y nach oben).</summary>
public readonly record struct TextWord(string Text, double X, double Y, double Width, double Height);

/// <summary>Eine Textzeile mit Lage in PDF-Punkten (Ursprung unten links) und Schriftgröße.</summary>
public readonly record struct TextLine(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double FontSize);
