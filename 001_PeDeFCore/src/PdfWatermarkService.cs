namespace PeDeF.Core;

/// <summary>
/// Options for a visual watermark, driven by either a text or an image.
/// </summary>
public sealed record WatermarkOptions(
    string? Text = null,
    byte[]? Image = null,
    double FontSize = 48,
    string ColorHex = "#FF0000",
    double Opacity = 0.22,
    double AngleDegrees = 45,
    bool Tiled = false,
    double ImageScale = 0.5,
    bool Behind = false,
    IReadOnlyCollection<int>? Pages = null);

/// <summary>
/// By default, numbers start at 1 in Arabic style at bottom center; Format carries the two
/// placeholders {0} and {1}.
/// </summary>
public sealed record PageNumberOptions(
    string Format = "{0} / {1}",
    StampPosition Position = StampPosition.BottomCenter,
    PageNumberStyle Style = PageNumberStyle.Arabic,
    int StartNumber = 1,
    double FontSize = 11,
    string ColorHex = "#333333",
    IReadOnlyCollection<int>? Pages = null);
