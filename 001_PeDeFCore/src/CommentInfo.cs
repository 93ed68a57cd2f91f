namespace PeDeF.Core;

/// <summary>
/// Ein Kommentar auf einer Seite mit Verfasser, Inhalt, Farbe, Aenderungsdatum,
/// Lage und Form.
/// </summary>
public sealed record CommentInfo(
    int PageIndex,
    int Index,
    string Subtype,
    string Author,
    string Contents,
    string ColorHex,
    DateTime? Modified,
    double X,
    double Y,
    double Width,
    double Height,
    Annotation Shape);
