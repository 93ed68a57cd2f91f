/*
 * Produces a signature as PNG bytes in one of three ways: freehand strokes on a pad, typed text
 * rendered in an italic script font, or a picked picture with optional background removal. Every
 * path ends in TrimToContent, which crops the transparent margin and encodes the PNG. OnOk chooses
 * the result by the selected mode, may store it in the signature store, and closes the window with
 * the bytes. Saved signatures appear as buttons that close the window with their stored bytes.
 * Preview bitmaps belong to the window and are disposed whenever they are replaced.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PeDeF.ViewModels;
using SkiaSharp;

namespace PeDeF.Views;

/// <summary>
/// Draw a signature directly in the viewer, type it, or bring an image — the
/// chosen signature is returned as PNG bytes.
/// </summary>
public partial class SignatureWindow : Window
{
    /// <summary>
    /// Stroke points are scaled by these sizes, so a point at (0.5, 0.5) lands at pixel (450, 150)
    /// of a 900 × 300 canvas.
    /// </summary>
    private const int PadWidth = 900;
    private const int PadHeight = 300;
    /// <summary>
    /// Longest edge allowed for a picked picture; smaller pictures are never enlarged.
    /// </summary>
    private const int MaxImageEdge = 1400;

    private static readonly string[] Fonts =
        ["Segoe Script", "Ink Free", "Lucida Handwriting", "Times New Roman"];

    /// <summary>
    /// Same ink colour for drawn and typed signatures.
    /// </summary>
    private static readonly SKColor Ink = new(0x0A, 0x2A, 0x6B);

    private readonly SignatureStore _store = SignatureStore.Default();
    /// <summary>
    /// The pad's Annotations refers to this same collection, so RenderStrokes reads what the pad
    /// shows and OnClear empties it.
    /// </summary>
    private readonly ObservableCollection<AnnotationData> _strokes = new();
    /// <summary>
    /// The undecoded file bytes are kept so that toggling background removal reprocesses the
    /// original rather than an already processed image.
    /// </summary>
    private byte[]? _sourceImage;
    private byte[]? _image;
    /// <summary>
    /// Bitmaps used by the saved-signature buttons, disposed on each rebuild of the list.
    /// </summary>
    private readonly List<Bitmap> _savedPreviews = [];

    public SignatureWindow()
    {
        InitializeComponent();
        Pad.Annotations = _strokes;
        FontChoice.ItemsSource = Fonts;
        FontChoice.SelectedIndex = 0;
        ShowSaved();
    }

    /// <summary>The saved signatures, each pasted back with one click.</summary>
    private void ShowSaved()
    {
        // The list is rebuilt from scratch: buttons are removed first, then their bitmaps are
        // disposed, so no displayed image keeps a disposed source.
        SavedPanel.Children.Clear();
        _savedPreviews.ForEach(preview => preview.Dispose());
        _savedPreviews.Clear();
        foreach (var path in _store.List())
        {
            byte[] png;
            Bitmap bitmap;
            try
            {
                // Read the bytes once: if the file turns out to be corrupt the
                // whole entry is skipped, not just the preview.
                png = File.ReadAllBytes(path);
                bitmap = new Bitmap(new MemoryStream(png));
            }
            catch
            {
                continue;
            }
            _savedPreviews.Add(bitmap);
            var paste = new Button
            {
                Content = new Image { Source = bitmap, Height = 44, MaxWidth = 150 },
                Background = Avalonia.Media.Brushes.White,
                Padding = new Avalonia.Thickness(8, 4)
            };
            // Closes with the bytes read when the list was built; the file is not read again.
            paste.Click += (_, _) => Close(png);
            var remove = new Button { Content = "✕", Padding = new Avalonia.Thickness(6, 2),
                                      VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
            ToolTip.SetTip(remove, Loc.T("Gespeicherte Unterschrift löschen"));
            remove.Click += (_, _) =>
            {
                // Deleting rebuilds the whole list, which disposes every preview and reloads the
                // remaining files.
                _store.Delete(path);
                ShowSaved();
            };
            SavedPanel.Children.Add(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Children = { paste, remove }
            });
        }
        // Hidden when no entry survived, including when every stored file failed to load.
        SavedSection.IsVisible = SavedPanel.Children.Count > 0;
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        _strokes.Clear();
        Pad.InvalidateVisual();
    }

    /// <summary>
    /// Renders the drawn strokes (normalized coordinates, dark pen) as a
    /// transparent, trimmed PNG.
    /// </summary>
    private byte[]? RenderStrokes()
    {
        // No strokes gives null, so OK then closes with no signature.
        if (_strokes.Count == 0) return null;
        using var bitmap = new SKBitmap(PadWidth, PadHeight, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using var paint = new SKPaint
            {
                Color = Ink,
                StrokeWidth = 5f,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };
            foreach (var stroke in _strokes)
            {
                var points = stroke.Points
                    .Select(p => new SKPoint((float)(p.X * PadWidth), (float)(p.Y * PadHeight))).ToArray();
                // A single tap has no segment to draw, so it becomes a dot; round caps make it
                // visible. Longer strokes are joined point to point as one open line.
                if (points.Length == 1) canvas.DrawPoint(points[0], paint);
                else canvas.DrawPoints(SKPointMode.Polygon, points, paint);
            }
        }
        return TrimToContent(bitmap);
    }

    /// <summary>
    /// Recomputed on every text or font change, so OK only reads the latest render.
    /// </summary>
    private byte[]? _typed;

    /// <summary>Live preview of the typed signature.</summary>
    private void OnTypedChanged(object? sender, RoutedEventArgs e)
    {
        // Returns early while the named controls are still null, which covers calls made before
        // they are assigned.
        if (TypedPreview is null || FontChoice is null) return;
        _typed = RenderTyped(TypedText.Text?.Trim(), FontChoice.SelectedItem as string ?? Fonts[0]);
        var old = TypedPreview.Source as Bitmap;
        TypedPreview.Source = _typed is null ? null : new Bitmap(new MemoryStream(_typed));
        old?.Dispose();
    }

    private static byte[]? RenderTyped(string? text, string family)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Falls back to the default typeface when the family lookup yields null.
        using var typeface = SKTypeface.FromFamilyName(family, SKFontStyle.Italic) ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 120);
        using var paint = new SKPaint { Color = Ink, IsAntialias = true };
        // 120 px extra covers the 60 px left offset plus a 60 px right margin; text measuring 400
        // px gives a 520 px canvas. The 240 px height with its baseline at 156 leaves room above
        // and below, and trimming removes the excess.
        var width = (int)Math.Ceiling(font.MeasureText(text, paint) + 120f);
        using var bitmap = new SKBitmap(width, 240, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawText(text, 60, 156, SKTextAlign.Left, font, paint);
        }
        return TrimToContent(bitmap);
    }

    /// <summary>Picks a picture; the background is made transparent on choice.</summary>
    private async void OnPickImage(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T(""),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new Avalonia.Platform.Storage.FilePickerFileType(Loc.T("Bilder"))
                { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"] }
            ]
        });
        // A cancelled picker or a file without a local path leaves the current picture unchanged.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        ImageError.Text = null;
        try { _sourceImage = await File.ReadAllBytesAsync(path); }
        catch (Exception ex)
        {
            // Clearing the source makes PrepareImage clear the preview as well.
            _sourceImage = null;
            ImageError.Text = Loc.F($"Konnte nicht geöffnet werden: {ex.Message}");
        }
        PrepareImage();
    }

    private void OnRemoveBackgroundChanged(object? sender, RoutedEventArgs e) => PrepareImage();

    private void PrepareImage()
    {
        if (ImagePreview is null) return;
        _image = _sourceImage is null
            ? null
            : PrepareImage(_sourceImage, RemoveBackground.IsChecked == true);
        var old = ImagePreview.Source as Bitmap;
        // The new preview is assigned before the old bitmap is disposed, so the control never
        // shows a disposed bitmap.
        ImagePreview.Source = _image is null ? null : new Bitmap(new MemoryStream(_image));
        old?.Dispose();
    }

    /// <summary>
    /// Scans and photos almost always have a white background. With
    /// "Remove background" checked, near-white pixels become transparent so
    /// only the ink remains.
    /// </summary>
    private static byte[]? PrepareImage(byte[] source, bool removeBackground)
    {
        using var original = SKBitmap.Decode(source);
        if (original is null || original.Width == 0 || original.Height == 0) return null;

        // Cap the size: a high-resolution scan would make the PDF step heavy.
        var scale = Math.Min(1.0, (double)MaxImageEdge / Math.Max(original.Width, original.Height));
        // The minimum of 1 keeps extreme aspect ratios from rounding a side to zero, e.g. 5000 × 2
        // would become 1400 × 0.
        var info = new SKImageInfo(Math.Max(1, (int)(original.Width * scale)),
                                   Math.Max(1, (int)(original.Height * scale)),
                                   SKColorType.Rgba8888, SKAlphaType.Unpremul);
        // Unpremultiplied storage lets the loop below change alpha without adjusting the colour
        // channels.
        using var resized = original.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        if (resized is null) return null;

        if (removeBackground)
        {
            var pixels = resized.Pixels;
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                var luminance = (p.Red + p.Green + p.Blue) / 3;
                int alpha;
                // Luminance 235 and above becomes fully transparent, 170 and below keeps its
                // alpha, and values between fade linearly: luminance 200 at alpha 255 gives 255 ×
                // 35 / 65 = 137.
                if (luminance >= 235) alpha = 0;
                else if (luminance > 170) alpha = p.Alpha * (235 - luminance) / 65;
                else alpha = p.Alpha;
                pixels[i] = p.WithAlpha((byte)alpha);
            }
            // The array is assigned back because Pixels returns a copy; editing it alone does not
            // change the bitmap.
            resized.Pixels = pixels;
        }

        return TrimToContent(resized);
    }

    /// <summary>
    /// Cuts the transparent border away: a drawn signature fills only a fraction
    /// of the canvas. Returns null when nothing is drawn.
    /// </summary>
    private static byte[]? TrimToContent(SKBitmap bitmap)
    {
        var pixels = bitmap.Pixels;
        var minX = bitmap.Width; var maxX = -1;
        var minY = bitmap.Height; var maxY = -1;
        for (var y = 0; y < bitmap.Height; y++)
        {
            for (var x = 0; x < bitmap.Width; x++)
            {
                // Alpha below 12 counts as empty, so faint antialiasing or leftover background
                // does not widen the crop.
                if (pixels[y * bitmap.Width + x].Alpha < 12) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        // If no pixel passed, the minimums are still above the maximums.
        if (maxX < minX || maxY < minY) return null;   // nothing drawn

        const int pad = 6;
        // A 6 px margin is kept and clamped to the edges: content spanning x 100 to 300 gives left
        // 94 and an exclusive right of 307.
        var bounds = SKRectI.Create(Math.Max(0, minX - pad), Math.Max(0, minY - pad), 0, 0);
        bounds.Right = Math.Min(bitmap.Width, maxX + 1 + pad);
        bounds.Bottom = Math.Min(bitmap.Height, maxY + 1 + pad);

        using var cropped = new SKBitmap();
        if (!bitmap.ExtractSubset(cropped, bounds)) return null;
        using var data = cropped.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Index 1 is typed and index 2 is image; any other index renders the strokes anew. The
        // other two results were prepared earlier, and a null result closes the window with null.
        var result = Modes.SelectedIndex switch
        {
            1 => _typed,
            2 => _image,
            _ => RenderStrokes()
        };
        if (result is not null && SaveForLater.IsChecked == true)
        {
            // Storage and permission failures are ignored so the signature is still returned;
            // other exceptions propagate.
            try { _store.Save(result); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        Close(result);
    }
}
