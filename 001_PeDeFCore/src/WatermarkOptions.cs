namespace PeDeF.Core;

/// <summary>
///     Parameter für ein (Bild- oder Text-)Wasserzeichen: Text oder Bilddaten, Schriftgröße,
///     Farbe, Deckkraft, Winkel, gestreut (<see cref="Tiled"/>) oder einzeln, Bildskalierung,
///     vor (Default) oder hinter dem Inhalt und optionale Seitenauswahl.
/// </summary>
public sealed record WatermarkOptions(
    string? Text = null,
    byte[]? Image = null,
    double FontSize = 48.0,
    string ColorHex = "#FF0000",
    double Opacity = 0.22,
    double AngleDegrees = 45.0,
    bool Tiled = false,
    double ImageScale = 0.5,
    bool Behind = false,
    IReadOnlyCollection<int>? Pages = null);

/// <summary>
///     Seitenzahlen-Stempel-Optionen: Format, Position, Zahlenstil, Startnummer, Schriftgröße,
///     Farbe und optionale Seitenauswahl.
/// </summary>
public sealed record PageNumberOptions(
    string Format = "{0} / {1}",
    StampPosition Position = StampPosition.BottomCenter,
    PageNumberStyle Style = PageNumberStyle.Arabic,
    int StartNumber = 1,
    double FontSize = 11.0,
    string ColorHex = "#333333",
    IReadOnlyCollection<int>? Pages = null);

/// <summary>
///     Kopf-/Fußzeilen-Block: Text links/mittig/rechts für Kopf- und Fußzeile (sechs Zonen),
///     dazu Schriftgröße, Farbe, Dateiname und optionale Seitenauswahl.
/// </summary>
public sealed record HeaderFooterOptions(
    string? HeaderLeft = null,
    string? HeaderCenter = null,
    string? HeaderRight = null,
    string? FooterLeft = null,
    string? FooterCenter = null,
    string? FooterRight = null,
    double FontSize = 10.0,
    string ColorHex = "#333333",
    string? FileName = null,
    IReadOnlyCollection<int>? Pages = null)
{
    /// <summary>True, wenn keine der sechs Zonen Text hat.</summary>
    public bool IsEmpty => new[] { HeaderLeft, HeaderCenter, HeaderRight,
        FooterLeft, FooterCenter, FooterRight }.All(string.IsNullOrWhiteSpace);
}

/// <summary>Die Art einer Seitenmarke; ihr Name steht als Kennung im PDF.</summary>
public enum PageMarkKind { Watermark, PageNumber, HeaderFooter }

/// <summary>Die Lage eines Seitenstempels am Rand.</summary>
public enum StampPosition { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

/// <summary>Der Zahlenstil der Seitenzahlen.</summary>
public enum PageNumberStyle { Arabic, RomanLower, RomanUpper, LetterLower, LetterUpper }
