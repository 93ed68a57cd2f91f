using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PeDeF.Core;

namespace PeDeF.ViewModels;

/// <summary>Reines Daten-Modell eines Anmerkungs-Elements; <c>ToCore</c> überführt es ins Core-Modell.</summary>
public sealed class AnnotationData
{
    public AnnotationKind Kind { get; init; }
    public List<Point> Points { get; } = new();     // Freihand / Marker / Linie(2)
    public Color Color { get; init; }
    public double Width { get; init; }              // Stiftbreite
    public double Opacity { get; init; } = 1.0;     // Marker: Transparenz (gerendert als Opacity)
    public string? Text { get; init; }              // FreeText / Notiz
    public double FontSize { get; init; } = 14;     // FreeText: Schriftgröße (PDF pt)
    public string? FontFamily { get; init; }        // FreeText / Notiz: Schriftfamilie-Name
    public byte[]? ImageData { get; init; }         // Bild-Stempel: Bilddaten
    public Bitmap? ImageBitmap { get; init; }       // Bild-Stempel: Bild für die Anzeige
    public string? Target { get; set; }             // nur app-seitig

    /// <summary>Formen → editierbare Shape auf dem Canvas.</summary>
    public bool IsShape => Kind is AnnotationKind.Rectangle or AnnotationKind.Line or AnnotationKind.Ellipse
        or AnnotationKind.Underline or AnnotationKind.Strikethrough
        or AnnotationKind.Highlight or AnnotationKind.Arrow or AnnotationKind.TextBox;

    public Annotation ToCore() => new(Kind,
        Points.ConvertAll(p => new InkPoint(p.X, p.Y)),
        $"#{Color.R:X2}{Color.G:X2}{Color.B:X2}", Width, Opacity, Text, FontSize, ImageData, FontFamily);
}
