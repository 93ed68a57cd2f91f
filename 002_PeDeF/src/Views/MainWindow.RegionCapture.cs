/*
 * Handles a region the user drags out on a page overlay by showing a context menu that copies or
 * saves it as an image, lists the text it contains, or runs OCR on it. Copy, save and OCR share
 * RenderRegionAsync, which re-renders the whole page off the UI thread from the session's current
 * bytes and crops the normalized rectangle into PNG bytes. Text extraction instead reads the
 * page's existing words, while OCR recognizes words in the cropped PNG; both group words into
 * lines. Results go to a modal text window or to the view model's info and error reports. Small
 * toolbar handlers for view history, paper color and theme sit alongside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PeDeF.Core;
using PeDeF.ViewModels;

namespace PeDeF.Views;

/// <summary>
/// Main window: thumbnails, zoomable page view and annotation tools.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly string[] WordPatterns =
        new[] { "*.docx", "*.doc", "*.odt", "*.rtf", "*.txt" };
    private static readonly string[] ExcelPatterns =
        new[] { "*.xlsx", "*.xls", "*.ods", "*.csv" };
    private static readonly string[] PowerPointPatterns =
        new[] { "*.pptx", "*.ppt", "*.odp" };

    // (name, swatch color) pairs for the comment pop-up.
    private static readonly (string Name, string Hex)[] CommentColors = new[]
    {
        (PeDeF.Core.Loc.T("Rot"),  "#E00000"),
        (PeDeF.Core.Loc.T("Blau"),   "#1D4ED8"),
        (PeDeF.Core.Loc.T("Grün"),  "#16A34A"),
        ("Orange", "#EA580C"),
        (PeDeF.Core.Loc.T("Gelb"),   "#FFE000"),
        (PeDeF.Core.Loc.T("Schwarz"),  "#111827"),
    };

    // Preset stamps: translated label and color.
    private static readonly (string Text, string Hex)[] PresetStamps = new[]
    {
        (PeDeF.Core.Loc.T("GENEHMIGT"),   "#16A34A"),
        (PeDeF.Core.Loc.T("ABGELEHNT"),   "#DC2626"),
        (PeDeF.Core.Loc.T("VERTRAULICH"), "#DC2626"),
        (PeDeF.Core.Loc.T("ENTWURF"),     "#6B7280"),
        (PeDeF.Core.Loc.T("ERHALTEN"),    "#1D4ED8"),
    };

    /// <summary>
    /// Entries keep the leading dot, unlike the glob patterns above.
    /// </summary>
    private static readonly string[] ImageExtensions =
        { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tif", ".tiff" };

    // Every window alive in this process, in creation order.
    private static readonly List<MainWindow> OpenWindows = new();

    private static readonly string[] OfficeExtensions =
        { ".docx", ".doc", ".odt", ".rtf", ".xlsx", ".xls", ".ods", ".pptx", ".ppt", ".odp" };

    /// <summary>
    /// Does nothing while DataContext is not a MainViewModel.
    /// </summary>
    private void OnBackViewClick(object? sender, RoutedEventArgs e) =>
        (DataContext as MainViewModel)?.GoBackView();

    private void OnForwardViewClick(object? sender, RoutedEventArgs e) =>
        (DataContext as MainViewModel)?.GoForwardView();

    private void OnPaperColorClick(object? sender, RoutedEventArgs e)
    {
        // The clicked control's Tag carries the paper color name; a click from a control without a
        // string Tag is ignored.
        if (DataContext is MainViewModel vm && (sender as Control)?.Tag is string name)
        {
            vm.SetPaperColor(name);
        }
    }

    // Persists the theme choice the moment it changes, then applies it.
    private void OnThemeClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not string name) return;
        var state = AppState.Current;
        state.Settings.Theme = name;
        state.SaveSettings();
        App.ApplyTheme(name);
    }


    // --- Screenshot area (toolbar region select) ---

    private void OnRegionCaptured(AnnotationOverlay overlay, Rect area)
    {
        // Only overlays hosted in this window are handled, so a selection in another open window
        // does not pop a menu here.
        if (overlay.GetVisualRoot() as Window != this) return;
        if (DataContext is not MainViewModel vm
            || overlay.DataContext is not PdfPageViewModel page) return;

        var menu = new MenuFlyout();
        // Local helper that wires each menu entry's Click to its async action.
        void Add(string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            item.Click += async (_, _) => await action();
            menu.Items.Add(item);
        }
        Add(PeDeF.Core.Loc.T("Als Bild kopieren"), () => CopyRegionAsync(vm, page, area));
        Add(PeDeF.Core.Loc.T("Als PNG speichern…"), () => SaveRegionAsync(vm, page, area));
        menu.Items.Add(new Separator());
        Add(PeDeF.Core.Loc.T("Text extrahieren"), () => ShowRegionTextAsync(vm, page, area));
        Add(PeDeF.Core.Loc.T("Text per OCR erkennen"), () => ShowRegionOcrAsync(vm, page, area));
        // Passing true makes the flyout open at the pointer position rather than anchored to the
        // overlay's edge.
        menu.ShowAt(overlay, true);
    }

    /// <summary>
    /// Renders the selected page region (normalized 0..1) at high resolution
    /// and returns the encoded PNG bytes.
    /// </summary>
    private static async Task<byte[]?> RenderRegionAsync(MainViewModel vm,
        PdfPageViewModel page, Rect area)
    {
        if (vm.Session is null) return null;
        // The bytes and comment flag are read here, on the calling thread, so the background task
        // does not touch the view model.
        var bytes = vm.Session.CurrentBytes;
        var withComments = vm.CommentsVisible;
        try
        {
            var png = await Task.Run<byte[]?>(async () =>
            {
                var pageFull = await new PdfRenderService()
                    .RenderPageBytesAsync(bytes, page.Index, null, 300, withComments);
                using var bmp = SkiaSharp.SKBitmap.Decode(pageFull);
                // Normalized coordinates are scaled to bitmap pixels and truncated, e.g. area
                // (0.25, 0.5, 0.5, 0.1) on a 2480×3508 bitmap gives x 620, y 1754, width 1240,
                // height 350; Math.Max keeps a very thin selection at least one pixel wide or
                // tall.
                var rect = SkiaSharp.SKRectI.Create(
                    (int)(area.X * bmp.Width), (int)(area.Y * bmp.Height),
                    Math.Max(1, (int)(area.Width * bmp.Width)),
                    Math.Max(1, (int)(area.Height * bmp.Height)));
                using var crop = new SkiaSharp.SKBitmap(rect.Width, rect.Height, false);
                // If the subset cannot be extracted the result is null, which every caller treats
                // as nothing to do.
                if (!bmp.ExtractSubset(crop, rect)) return null;
                using var data = crop.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                return data.ToArray();
            });
            return png;
        }
        catch (Exception ex)
        {
            // Render or decode failures are reported here and turned into null, so callers just
            // stop without their own error handling.
            vm.ReportError(PeDeF.Core.Loc.F($"Bereich konnte nicht gerendert werden: {ex.Message}"));
            return null;
        }
    }

    private async Task CopyRegionAsync(MainViewModel vm, PdfPageViewModel page, Rect area)
    {
        var png = await RenderRegionAsync(vm, page, area);
        // Without a clipboard nothing is copied and no message is shown.
        if (png is null || Clipboard is null) return;
        using var stream = new MemoryStream(png);
        using var bitmap = new Bitmap(stream);
        await Avalonia.Input.Platform.ClipboardExtensions.SetBitmapAsync(Clipboard, bitmap);
        vm.ReportInfo(PeDeF.Core.Loc.T("Bereich als Bild in die Zwischenablage kopiert."));
    }

    private async Task SaveRegionAsync(MainViewModel vm, PdfPageViewModel page, Rect area)
    {
        // The license check runs before the picker opens, so an unlicensed user never chooses a
        // file.
        if (!vm.EnsureLicensedForOutput()) return;
        // Falls back to a fixed base name when no document name is set; "report.pdf" suggests
        // "report-ausschnitt".
        var baseName = Path.GetFileNameWithoutExtension(vm.DocumentName ?? "dokument");
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = PeDeF.Core.Loc.T("Screenshot speichern"),
            SuggestedFileName = $"{baseName}-ausschnitt",
            DefaultExtension = "png",
            FileTypeChoices = new[] { new FilePickerFileType(PeDeF.Core.Loc.T("PNG-Bild")) { Patterns = new[] { "*.png" } } }
        });
        // Null when the picker was cancelled or the chosen item has no local file path.
        var target = file?.TryGetLocalPath();
        if (target is null) return;
        // Rendering happens only after a target is chosen, so cancelling the picker costs no
        // render.
        var png = await RenderRegionAsync(vm, page, area);
        if (png is null) return;
        try
        {
            await File.WriteAllBytesAsync(target, png);
            vm.ReportInfo(PeDeF.Core.Loc.F($"Gespeichert: {Path.GetFileName(target)}"));
        }
        catch (Exception ex)
        {
            vm.ReportError(PeDeF.Core.Loc.F($"Speichern fehlgeschlagen: {ex.Message}"));
        }
    }

    /// <summary>Shows text in a selectable, copyable window.</summary>
    private async Task ShowRegionTextAsync(MainViewModel vm, PdfPageViewModel page, Rect area)
    {
        // Works from the page's known words, so it renders nothing and finds nothing on scanned
        // pages without a text layer.
        var words = vm.WordsIn(page.Index, area);
        var lines = PdfTextService.GroupIntoLines(words);
        // An empty result points the user to the OCR entry instead of opening an empty window.
        if (lines.Count == 0)
        {
            vm.ReportInfo(PeDeF.Core.Loc.T("In diesem Bereich liegt kein Text – „Text per OCR erkennen“ versuchen."));
            return;
        }
        var text = string.Join(Environment.NewLine, lines.Select(l => l.Text));
        await new TextResultWindow(PeDeF.Core.Loc.T("Text aus dem Bereich"), text).ShowDialog(this);
    }

    private async Task ShowRegionOcrAsync(MainViewModel vm, PdfPageViewModel page, Rect area)
    {
        var png = await RenderRegionAsync(vm, page, area);
        if (png is null) return;
        // The busy flag covers recognition only, not the render above; the finally block clears it
        // on success, failure and early return alike.
        vm.IsLoading = true;
        string text;
        try
        {
            text = await Task.Run(() =>
            {
                // Tesseract's language string "deu+eng" asks for German and English models
                // together.
                using var ocr = new TesseractOcrEngine("deu+eng", null);
                // Word boxes are in pixels of the cropped image, which is enough because grouping
                // only compares their positions to each other.
                var words = ocr.Recognize(png)
                    .Select(w => new TextWord(w.Text, w.X, w.Y, w.Width, w.Height));
                return string.Join(Environment.NewLine,
                    PdfTextService.GroupIntoLines(words).Select(l => l.Text));
            });
        }
        catch (Exception ex)
        {
            vm.ReportError(PeDeF.Core.Loc.F($"OCR fehlgeschlagen: {ex.Message}"));
            return;
        }
        finally
        {
            vm.IsLoading = false;
        }
        // A whitespace-only result counts as no text recognized.
        if (string.IsNullOrWhiteSpace(text))
        {
            vm.ReportInfo(PeDeF.Core.Loc.T("Kein Text erkannt."));
            return;
        }
        await new TextResultWindow(PeDeF.Core.Loc.T("Per OCR erkannter Text"), text).ShowDialog(this);
    }
}
