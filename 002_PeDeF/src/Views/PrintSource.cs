using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PeDeF.Localization;

namespace PeDeF.Views;

/// <summary>Druck-Eingabe: Seitengrößen, Vorschaubilder, aktuelle Seite und ausgewählte Seiten.</summary>
public sealed record PrintSource(
    IReadOnlyList<(double Width, double Height)> PageSizes,
    IReadOnlyList<Bitmap?> Thumbnails,
    int CurrentPage,
    IReadOnlyList<int> Selected);
