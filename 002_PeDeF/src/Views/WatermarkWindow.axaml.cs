/*
 * Shows a dialog that collects watermark settings and closes with a PageMarkResult, or with null
 * on cancel. The constructor fills the colour list and shows the replace and remove controls only
 * when a watermark already exists. The image picker stores the file bytes in _image. OK checks the
 * input, parses the page range and builds the options from the controls.
 */
using System;
using PeDeF.Core;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using static PeDeF.Core.Loc;

namespace PeDeF.Views;

/// <summary>Wasserzeichen für eine Seitenauswahl: Text oder Bild, gestreut oder als Kachelmuster,
/// optional nur über bestimmte Seiten.</summary>
public partial class WatermarkWindow : Window
{
    /// <summary>
    /// The order matters because ColorInput lists these names in the same order, so its
    /// SelectedIndex picks the matching hex value.
    /// </summary>
    internal static readonly (string Name, string Hex)[] Colors =
    [
        (T("Rot"), "#DC2626"), (T("Grau"), "#6B7280"), (T("Schwarz"), "#111827"), (T("Blau"), "#1D4ED8"),
        (T("Grün"), "#16A34A"), ("Orange", "#EA580C"),
    ];

    private readonly int _pageCount;
    /// <summary>
    /// Null until a file is read. A later pick replaces it, and a failed read keeps the earlier
    /// image.
    /// </summary>
    private byte[]? _image;

    /// <summary>
    /// Acts as a single-page selection with no existing watermark.
    /// </summary>
    public WatermarkWindow() : this(1, false)
    {
    }

    /// <param name="hasExisting">Gibt es schon ein Wasserzeichen auf der Auswahl? Dann Ersetzen/Entfernen.</param>
    public WatermarkWindow(int pageCount, bool hasExisting)
    {
        InitializeComponent();
        _pageCount = pageCount;
        ColorInput.ItemsSource = Array.ConvertAll(Colors, c => c.Name);
        ColorInput.SelectedIndex = 0;
        ReplaceInput.IsVisible = RemoveButton.IsVisible = hasExisting;
    }

    private void OnKindChanged(object? sender, RoutedEventArgs e)
    {
        // Returns early while either panel is still unset, so toggling never dereferences a
        // missing control.
        if (TextPart is null || ImagePart is null) return;
        TextPart.IsVisible = UseText.IsChecked == true;
        ImagePart.IsVisible = !TextPart.IsVisible;
    }

    private async void OnPickImage(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = T("Bild für das Wasserzeichen"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(T("Bilder")) { Patterns = ["*.png", "*.jpg", "*.jpeg"] }],
        });
        // A cancelled picker or a file without a local path leaves everything unchanged.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        try
        {
            _image = await System.IO.File.ReadAllBytesAsync(path);
            ImageName.Text = System.IO.Path.GetFileName(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ShowError(F($"Bild nicht lesbar: {ex.Message}"));
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    /// <summary>
    /// Sends null options with the flag set, unlike Cancel, which returns no result at all.
    /// </summary>
    private void OnRemove(object? sender, RoutedEventArgs e)
        => Close(new PageMarkResult<WatermarkOptions>(null, true));

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        var text = UseText.IsChecked == true;
        if (text && string.IsNullOrWhiteSpace(WatermarkText.Text))
        {
            ShowError(T("Bitte einen Text eingeben.")); return;
        }
        if (!text && _image is null) { ShowError(T("Bitte ein Bild wählen.")); return; }
        try
        {
            // PageRange.Parse may throw FormatException, which is caught below and shown as the
            // error text.
            var pages = string.IsNullOrWhiteSpace(PagesInput.Text)
                ? null : PageRange.Parse(PagesInput.Text!, _pageCount);
            // Empty numeric fields fall back to defaults, and percentages become fractions, e.g.
            // opacity 22 gives 0.22. Math.Max maps a SelectedIndex of -1 to the first colour.
            var options = new WatermarkOptions(
                text ? WatermarkText.Text!.Trim() : null,
                text ? null : _image,
                (double)(FontSizeInput.Value ?? 48),
                Colors[Math.Max(0, ColorInput.SelectedIndex)].Hex,
                (double)(OpacityInput.Value ?? 22) / 100,
                (double)(AngleInput.Value ?? 45),
                TiledInput.IsChecked == true,
                (double)(ScaleInput.Value ?? 50) / 100,
                BehindInput.IsChecked == true,
                pages);
            // Replace counts only when its checkbox was shown, which means an existing watermark.
            Close(new PageMarkResult<WatermarkOptions>(options, ReplaceInput.IsVisible && ReplaceInput.IsChecked == true));
        }
        catch (FormatException ex)
        {
            ShowError(ex.Message);
        }
    }
}
