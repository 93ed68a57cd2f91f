namespace PeDeF.Core;

/// <summary>
/// Die Formen, die PeDeF zeichnet. Die Zahl steht als <c>/PeDeFShape</c> im PDF: neue Werte nur
/// hinten anfügen.
/// </summary>
public enum AnnotationKind
{
    Ink, Highlight, Rectangle, Line, Arrow, Ellipse, Text, TextBox, Note, Stamp, Symbol,
    Underline, Strikethrough, AreaHighlight, Image, Redact, Crop, Link, Screenshot
}

/// <summary>Ein Punkt in normierten Seitenkoordinaten (0..1, Ursprung oben links).</summary>
public readonly record struct InkPoint(double X, double Y);

/// <summary>
/// Eine gezeichnete Form: Punkte normiert (0..1, oben links), Strichstärke und Schriftgröße in Punkten.
/// </summary>
public sealed record Annotation(
    AnnotationKind Kind,
    IReadOnlyList<InkPoint> Points,
    string ColorHex,
    double Width,
    double Opacity = 1,
    string? Text = null,
    double FontSize = 14,
    byte[]? ImageData = null,
    string? FontFamily = null);
