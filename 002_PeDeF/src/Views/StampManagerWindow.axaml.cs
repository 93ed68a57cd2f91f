/*
 * Window for managing custom stamps. Text stamps combine up to three trimmed lines, a colour from
 * WatermarkWindow.Colors and date/time flags; image stamps are re-encoded as PNG before storing.
 * Every add or delete goes through the StampStore, and Reload then re-reads both lists into the
 * cached fields and the display list. OnDelete maps the selected row back to a stamp using the
 * display order, so Reload and OnDelete must keep the same ordering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PeDeF.Localization;
using SkiaSharp;

namespace PeDeF.Views;

/// <summary>
/// Eigene Stempel anlegen (Text- oder Bildstempel) und bestehende löschen.
/// Die Liste wird nach jeder Änderung neu eingelesen.
/// </summary>
public partial class StampManagerWindow : Window
{
    private readonly StampStore _store = StampStore.Default();
    private IReadOnlyList<TextStamp> _texts = [];
    private IReadOnlyList<string> _images = [];

    public StampManagerWindow()
    {
        InitializeComponent();
        // Names are listed in the same order as WatermarkWindow.Colors, so the selected index in
        // OnAddText points at the matching colour.
        ColorInput.ItemsSource = WatermarkWindow.Colors.Select(c => c.Name).ToArray();
        ColorInput.SelectedIndex = 0;
        Reload();
    }

    /// <summary>Liest die Listen aus dem Ordner neu ein.</summary>
    private void Reload()
    {
        _texts = _store.TextStamps();
        _images = _store.ImageStamps();
        // Text stamps come first, then image stamps; OnDelete depends on this order.
        StampList.ItemsSource = _texts.Select(t => "Text: " + MainWindow.StampLabel(t))
            .Concat(_images.Select(i => Loc.F($"Bild: {Path.GetFileName(i)}"))).ToList();
        EmptyHint.IsVisible = _texts.Count + _images.Count == 0;
    }

    private void OnAddText(object? sender, RoutedEventArgs e)
    {
        string text = StampText.Text?.Trim() ?? string.Empty;
        // With no selection the index is -1, and Math.Max falls back to the first colour.
        string color = WatermarkWindow.Colors[Math.Max(0, ColorInput.SelectedIndex)].Hex;
        string? line2 = StampLine2.Text?.Trim();
        string? line3 = StampLine3.Text?.Trim();
        // Datum und Uhrzeit setzt PeDeF erst beim Stempeln ein.
        TextStamp stamp = new(text, color, line2, line3,
            WithDate.IsChecked == true, WithTime.IsChecked == true);
        // Compose with the current time is only used to test whether the stamp would produce any
        // text; an empty result means nothing is saved and the inputs stay as they are.
        if (stamp.Compose(DateTime.Now).Length is 0)
        {
            return; // weder Text noch Datum/Uhrzeit
        }

        _store.AddText(stamp);
        StampText.Text = StampLine2.Text = StampLine3.Text = string.Empty;
        WithDate.IsChecked = WithTime.IsChecked = false;
        Reload();
    }

    private async void OnAddImage(object? sender, RoutedEventArgs e)
    {
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = Loc.T("Bild für den Stempel"),
            AllowMultiple = false,
            FileTypeFilter = [new(Loc.T("Bilder")) { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"] }],
        });
        // A picked file without a local path is ignored.
        if (files.Count is 0 || files[0].TryGetLocalPath() is not { } path)
        {
            return;
        }

        // Vor dem Ablegen auf PNG vereinheitlichen.
        try
        {
            using SKBitmap? bitmap = SKBitmap.Decode(path);
            // Decode yields null for data it cannot read as an image; nothing is stored then.
            if (bitmap is null)
            {
                return;
            }

            using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            _store.AddImage(png.ToArray());
            Reload();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nicht lesbare Dateien bleiben unbeachtet.
        }
    }

    private void OnDelete(object? sender, RoutedEventArgs e)
    {
        int index = StampList.SelectedIndex;
        if (index < 0)
        {
            return;
        }

        // Example: with 2 text stamps and 3 image stamps, row 3 is not below 2, so it removes
        // _images[3 - 2] = _images[1].
        if (index < _texts.Count)
        {
            _store.RemoveText(_texts[index]);
        }
        else if (index - _texts.Count < _images.Count)
        {
            _store.RemoveImage(_images[index - _texts.Count]);
        }
        Reload();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
