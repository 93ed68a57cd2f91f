using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using SkiaSharp;

namespace PeDeF.Views;

/// <summary>
/// Eigene Stempel verwalten: Textstempel (Text + Farbe) und Bildstempel (z. B. einen
/// Firmen-Stempelabdruck als Bild).
/// </summary>
public partial class StampManagerWindow : Window
{
	private readonly StampStore _store = StampStore.Default();
	private IReadOnlyList<TextStamp> _texts = Array.Empty<TextStamp>();
	private IReadOnlyList<string> _images = Array.Empty<string>();

	public StampManagerWindow()
	{
		InitializeComponent();
		// Names come from the same Colors array indexed in OnAddText, so positions must stay
		// aligned.
		ColorInput.ItemsSource = Array.ConvertAll(WatermarkWindow.Colors, static c => c.Name);
		ColorInput.SelectedIndex = 0;
		Reload();
	}

	private void Reload()
	{
		_texts = _store.TextStamps();
		_images = _store.ImageStamps();
		StampList.ItemsSource = _texts.Select(t => "Text: " + t.Text)
			.Concat(_images.Select(i => PeDeF.Core.Loc.F($"Bild: {Path.GetFileName(i)}"))).ToList();
		EmptyHint.IsVisible = _texts.Count + _images.Count == 0;
	}

	private void OnAddText(object? sender, RoutedEventArgs e)
	{
		if (string.IsNullOrWhiteSpace(StampText.Text))
			return;
		// SelectedIndex is -1 when nothing is chosen; Math.Max falls back to the first colour.
		_store.AddText(new TextStamp(StampText.Text.Trim(), WatermarkWindow.Colors[
			Math.Max(0, ColorInput.SelectedIndex)].Value));
		StampText.Text = string.Empty;
		Reload();
	}

	private async void OnAddImage(object? sender, RoutedEventArgs e)
	{
		var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = PeDeF.Core.Loc.T("Bild für den Stempel"),
			AllowMultiple = false,
			FileTypeFilter = [new(PeDeF.Core.Loc.T("Bilder")) { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"] }]
		});
		if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path)
			return;
		try
		{
			// Decode returns null for unsupported or corrupt data, so the image is skipped without
			// error.
			using var bmp = SKBitmap.Decode(path);
			if (bmp == null)
				return;
			// als PNG ablegen
			using var png = bmp.Encode(SKEncodedImageFormat.Png, 100)!;
			_store.AddImage(png.ToArray());
			Reload();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			/* nicht lesbares Bild: überspringen */
		}
	}

	private void OnDelete(object? sender, RoutedEventArgs e)
	{
		// The list shows all text stamps first, then all image stamps, so an index below
		// _texts.Count is a text stamp and the rest map to _images at i - _texts.Count; Reload
		// must keep that order.
		var i = StampList.SelectedIndex;
		if (i < 0)
			return;
		if (i < _texts.Count)
			_store.RemoveText(_texts[i]);
		else if (i - _texts.Count < _images.Count)
			_store.RemoveImage(_images[i - _texts.Count]);
		// Reload runs even when nothing matched, so list, cached arrays and hint stay in step with
		// the store.
		Reload();
	}

	private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
