using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using PeDeF.Core;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PeDeF.ViewModels;

namespace PeDeF.Views;

/// <summary>
/// Hauptfenster: Reiter für mehrere geöffnete PDFs, Werkzeuge und Seitenansicht.
/// </summary>
public partial class MainWindow : Window
{
    // Mehrere geöffnete PDFs = mehrere Reiter in EINEM Fenster. Die Sitzung hält die Reiter
    // (mehrere MainViewModels); dieses Fenster bindet an den aktiven Reiter.
    private readonly PeDeF.ViewModels.ShellViewModel _shell;

    // Sprachausgabe (nur unter Windows).
    private PeDeF.Speech.SpeechService? _speech;

    // Seiten verschieben per Ziehen.
    private PageThumbnail? _dragThumb;
    private PageThumbnail? _dropThumb;
    private Point _dragOrigin;
    private bool _dragging;

    // Auto-Save: sichert die Arbeit regelmäßig.
    private static DispatcherTimer? _autoSaveTimer;

    // Reiterleiste: ein Reiter zum Reihenfolge-Ändern ziehen.
    private PeDeF.ViewModels.MainViewModel? _dragTab;

    private Point _dragTabOrigin;
    private bool _draggingTab;

    private bool _closeConfirmed;
    private DispatcherTimer? _autoScroll;
    private double _autoScrollSpeed;

    public MainWindow()
    {
        _shell = new PeDeF.ViewModels.ShellViewModel();
        InitializeComponent();
        InitTemplates();

        // Die eigene Titelleiste (System-Chrome ist aus) braucht Ziehen, Doppelklick und Buttons.
        InitTitleBar();

        // Ctrl+Mausrad zoomt, wie in Word.
        AddHandler(InputElement.PointerWheelChangedEvent, OnPreviewWheel,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);

        var scroller = this.FindControl<ScrollViewer>("ViewerScroll");
        if (scroller != null) scroller.ScrollChanged += OnViewerScrollChanged;

        // Freihandzeichnen am Fenster melden.
        AnnotationOverlay.LinkDrawn += OnLinkDrawn;

        // Textzeile bearbeiten (Textwerkzeug).
        AnnotationOverlay.TextEditRequested += OnTextEditRequested;

        // Rechtsklick auf einen Kommentar im Bild.
        AnnotationOverlay.PageContextRequested += OnOverlayContextRequested;

        // Bereich im Bild aufgezogen.
        AnnotationOverlay.RegionCaptured += OnRegionCaptured;

        // Klicks auf Formularfelder und Links.
        AnnotationOverlay.FormFieldClicked += OnFormFieldClicked;
        AnnotationOverlay.LinkClicked += OnLinkClicked;

        // Unterschriftsfeld aufziehen.
        AnnotationOverlay.SignatureFieldDrawn += OnSignatureFieldDrawn;

        // Einstellungen, die nicht gespeichert werden konnten, in der Statusleiste melden.
        AppState.Current.SettingsSaveFailed += OnSettingsSaveFailed;

        // Reiterleiste: sie bindet an die Sitzung, nicht an den aktiven Reiter – den Kontext
        // explizit setzen, sonst sind die Reiter leer.
        var tabStrip = this.FindControl<Control>("TabStripRoot");
        if (tabStrip != null) tabStrip.DataContext = _shell;

        // Beim Wechsel des aktiven Reiters das Fenster neu binden.
        _shell.PropertyChanged += OnShellPropertyChanged;

        InitShell();
        ActivateCurrentTab();
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the active tab needs rebinding; other shell changes leave the window
        // alone.
        if (e.PropertyName == nameof(PeDeF.ViewModels.ShellViewModel.Active)) ActivateCurrentTab();
    }

    /// <summary>
    /// Den aktiven Reiter an das Fenster binden und Ansicht sowie Zoom neu anwenden.
    /// </summary>
    private void ActivateCurrentTab()
    {
        // Replacing the DataContext rebinds every window binding to the active tab; view mode and
        // zoom are then applied for that tab.
        DataContext = _shell.Active;
        ApplyViewMode();
        ReapplyFit();
    }

    private void OnTabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is PeDeF.ViewModels.MainViewModel vm)
            _shell.Active = vm;
    }

    /// <summary>
    /// The new-tab button goes through the file picker; a tab only comes into being when a file is
    /// opened.
    /// </summary>
    private void OnNewTabClick(object? sender, RoutedEventArgs e) => OnOpenClick(sender, e);

    private async void OnCloseTabClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is PeDeF.ViewModels.MainViewModel vm)
            await CloseTabAsync(vm);
    }

    private async void OnTextEditRequested(AnnotationOverlay overlay, Avalonia.Point where)
    {
        // The overlay events are static, so every open window receives events from every overlay;
        // only overlays inside this window may act here.
        if (overlay.GetVisualRoot() as Window != this) return;
        if (DataContext is not PeDeF.ViewModels.MainViewModel vm
            || overlay.DataContext is not PeDeF.ViewModels.PdfPageViewModel page) return;
        int pageIndex = page.Index;
        var found = vm.FindTextLine(pageIndex, where.X, where.Y);
        if (found == null)
        {
            vm.ReportInfo(Loc.T("Hier wurde keine Textzeile gefunden."));
            return;
        }
        var line = found.Value;
        var newText = await new TextPromptWindow(
                Loc.T("Text bearbeiten"),
                Loc.T("Neuen Text für diese Zeile eingeben:"),
                line.Text,
                Loc.T("Übernehmen"),
                "Text…")
            .ShowDialog<string?>(this);
        // Cancelling or keeping the same text writes nothing to the document.
        if (newText == null || newText == line.Text) return;
        // The new text is drawn over a patch in the page's own colour, so the old line is hidden
        // on coloured backgrounds as well.
        string bg = SampleBackground(page.Image, line);
        if (await vm.ApplyTextEditAsync(pageIndex, line, newText, bg))
        {
            vm.ReportInfo(Loc.T("Text ersetzt. Der alte Text wird überdeckt, bleibt aber im Dokument – für sensible Inhalte das Schwärzen-Werkzeug nutzen."));
        }
    }

    private void OnEditTextToolClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PeDeF.ViewModels.MainViewModel vm)
        {
            vm.ActiveTool = PeDeF.ViewModels.AnnotationTool.TextEdit;
            vm.ReportInfo(Loc.T("Auf eine Textzeile klicken, um sie zu bearbeiten."));
        }
    }

    /// <summary>
    /// Hintergrundfarbe an der Zeile aus dem Seitenbild nehmen; gelingt das nicht, Weiß.
    /// </summary>
    private static string SampleBackground(Avalonia.Media.Imaging.Bitmap? image, TextLine line)
    {
        // Any failure while sampling also yields white, so a text edit never fails because of the
        // colour.
        try
        {
            // Normalized coordinates: the middle of the line across, and 0.4 of its height above
            // line.Y. A line taller than wide runs up or down a turned page, so the point goes 0.4
            // of its width beside it and past its top end, off its own text. Capping at 0.999 keeps
            // the pixel index below the bitmap size; 0.999 × 1000 px gives 999.
            bool sideways = line.Height > line.Width;
            double nx = Math.Clamp(sideways ? line.X - line.Width * 0.4 : line.X + line.Width * 0.5, 0d, 0.999);
            double ny = Math.Clamp(line.Y - (sideways ? line.Width : line.Height) * 0.4, 0d, 0.999);
            return SamplePixelHex(image, nx, ny) ?? "#FFFFFF";
        }
        catch { return "#FFFFFF"; }
    }

    private static string? SamplePixelHex(Avalonia.Media.Imaging.Bitmap? bmp, double nx, double ny)
    {
        var size = bmp?.PixelSize;
        // No bitmap or an empty one yields null, and the caller falls back to white.
        if (size is not { Width: > 0, Height: > 0 }) return null;
        // The second clamp catches rounding and very small bitmaps, so the 1×1 rectangle always
        // lies inside the image.
        int x = Math.Clamp((int)(nx * size.Value.Width), 0, size.Value.Width - 1);
        int y = Math.Clamp((int)(ny * size.Value.Height), 0, size.Value.Height - 1);
        // 1×1-Pixel als BGRA lesen.
        nint buf = Marshal.AllocHGlobal(4);
        try
        {
            // Copies one pixel with a 4-byte stride into the 4-byte buffer; the bytes are read as
            // B, G, R, A.
            bmp!.CopyPixels(new PixelRect(x, y, 1, 1), buf, 4, 4);
            var px = new byte[4];
            Marshal.Copy(buf, px, 0, 4);
            // Reorders to #RRGGBB and drops alpha; bytes 10 20 30 FF give "#302010".
            return $"#{px[2]:X2}{px[1]:X2}{px[0]:X2}";
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private void OnPreviewWheel(object? sender, PointerWheelEventArgs e)
    {
        // Control or Meta counts, so Cmd+wheel zooms on macOS.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta)) return;
        if (DataContext is not MainViewModel vm) return;
        // Handled is set only with the modifier; a plain wheel still reaches the ScrollViewer and
        // scrolls.
        e.Handled = true;
        if (e.Delta.Y > 0) vm.ZoomIn();
        else if (e.Delta.Y < 0) vm.ZoomOut();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Die Sprachausgabe würde sonst nach dem Schließen des Fensters noch weiterreden.
        if (OperatingSystem.IsWindows()) _speech?.Dispose();
        _speech = null;
        // The handlers sit on static events, so they must be removed here, or the closed window
        // stays referenced and keeps reacting.
        AnnotationOverlay.LinkDrawn -= OnLinkDrawn;
        AnnotationOverlay.TextEditRequested -= OnTextEditRequested;
        AnnotationOverlay.PageContextRequested -= OnOverlayContextRequested;
        AnnotationOverlay.RegionCaptured -= OnRegionCaptured;
        AnnotationOverlay.FormFieldClicked -= OnFormFieldClicked;
        AnnotationOverlay.LinkClicked -= OnLinkClicked;
        AnnotationOverlay.SignatureFieldDrawn -= OnSignatureFieldDrawn;
        AppState.Current.SettingsSaveFailed -= OnSettingsSaveFailed;
        // Stops the auto-scroll timer so it no longer ticks after the window is gone.
        StopAutoScroll();
        base.OnClosed(e);
    }

    // ------------------------------------------------------------------
    // Dateien öffnen und speichern.
    // ------------------------------------------------------------------

    private async void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("PDF öffnen"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        if (files.Count == 0) return;
        // Items without a local path open nothing.
        var path = files[0].TryGetLocalPath();
        if (path != null) await OpenPathAsync(path);
    }

    /// <summary>
    /// Eine neue Sitzung anlegen und <paramref name="load"/> hineingeben. Schlägt es fehl, fliegt
    /// der leere Reiter wieder heraus – sonst bliebe einer stehen, der nichts enthält.
    /// </summary>
    private async Task OpenInNewTab(Func<MainViewModel, Task<bool>> load)
    {
        // Running speech stops before a new tab takes over the window.
        if (OperatingSystem.IsWindows()) _speech?.Stop();
        var vm = _shell.NewTab();
        ActivateCurrentTab();
        bool ok;
        // An exception counts as a failed load and removes the tab.
        try { ok = await load(vm); }
        catch (Exception ex) { ok = false; vm.ReportError(Loc.F($"Konnte nicht geöffnet werden: {ex.Message}")); }
        if (ok) return;
        _shell.CloseTab(vm);
        vm.Release();
        // The loader's message goes to the tab that is shown once the failed one is gone.
        if (vm.StatusMessage != null) _shell.Active?.ReportError(vm.StatusMessage);
    }

    /// <summary>
    /// Eine Datei öffnen. Liegt sie schon in einer offenen Sitzung, wird dorthin gewechselt;
    /// sonst entsteht ein neuer Reiter oder, je nach Einstellung, ein neues Fenster.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        // Ist die Datei schon offen, an diese Stelle springen: in welchem Fenster und Reiter spielt
        // keine Rolle, ein zweites Exemplar derselben Datei ist nie gewünscht.
        foreach (var w in OpenWindows)
        {
            // Every open window is searched, and the first match wins.
            var vm = w._shell.FindByPath(path);
            if (vm == null) continue;
            // Setting Active makes that window rebind through its own OnShellPropertyChanged.
            w._shell.Active = vm;
            w.Activate();
            return;
        }

        // Auf Wunsch jede Datei in ein eigenes Fenster (mehrere sichtbare Fenster)
        // statt in einen neuen Reiter – der erste Aufruf bleibt im Hauptfenster.
        if (AppState.Current.Settings.OpenInNewWindow && _shell.Documents.Any())
        {
            var w = new MainWindow();
            w.Show();
            // The new window opens the file itself, so a password prompt belongs to that window.
            await w.OpenPathCoreAsync(path);
            return;
        }

        await OpenPathCoreAsync(path);
    }

    /// <summary>Öffnen einschließlich Passwortabfrage für geschützte Dateien.</summary>
    private async Task OpenPathCoreAsync(string path)
    {
        string? password = null;
        bool encrypted;
        // The encryption check runs off the UI thread; if it throws, the file is treated as
        // unencrypted and the load handles it.
        try { encrypted = await Task.Run(() => new PdfSecurityService().IsEncrypted(path)); }
        catch { encrypted = false; }
        if (encrypted)
        {
            password = await new PasswordPromptWindow().ShowDialog<string?>(this);
            // A null result means the prompt was cancelled, and no tab is created.
            if (password == null) return; // abgebrochen
        }
        await OpenInNewTab(vm => vm.LoadPdfAsync(path, password, true));
    }

    /// <summary>
    /// Abkürzungen wie „Umwandeln nach Word": erst eine Datei wählen, dann das Ziel.
    /// Wird abgebrochen, ist danach einfach kein Dokument da – der Klick tut dann nichts.
    /// Gibt das Fenster zurück, das die gewählte Datei zeigt.
    /// </summary>
    private async Task<MainWindow?> PickOpenPdfAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("PDF wählen"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        if (files.Count == 0) return null;
        var path = files[0].TryGetLocalPath();
        if (path == null) return null;
        await OpenPathAsync(path);
        // The file may now be shown in another window (already open there, or one window per
        // file); the action runs where the picked file is the active tab.
        return OpenWindows.FirstOrDefault(w => w._shell.Active is { } shown && shown == w._shell.FindByPath(path));
    }

    private async void OnNewBlankClick(object? sender, RoutedEventArgs e)
        => await OpenInNewTab(vm => vm.NewBlankAsync());

    private async void OnHotToWordClick(object? sender, RoutedEventArgs e)
    { if (await PickOpenPdfAsync() is { } window) window.OnExportWordClick(sender, e); }

    private async void OnHotToExcelClick(object? sender, RoutedEventArgs e)
    { if (await PickOpenPdfAsync() is { } window) window.OnExportExcelClick(sender, e); }

    private async void OnHotToImagesClick(object? sender, RoutedEventArgs e)
    { if (await PickOpenPdfAsync() is { } window) window.OnExportImagesClick(sender, e); }

    private async void OnHotMergeClick(object? sender, RoutedEventArgs e)
    { if (await PickOpenPdfAsync() is { } window) window.OnMergeClick(sender, e); }

    private async void OnHotSplitClick(object? sender, RoutedEventArgs e)
    { if (await PickOpenPdfAsync() is { } window) window.OnSplitClick(sender, e); }

    private async void OnSaveClick(object? sender, RoutedEventArgs e) => await SaveAsync();
    private async void OnSaveAsClick(object? sender, RoutedEventArgs e) => await SaveAsAsync();

    /// <summary>
    /// Normaler Speichern-Weg: liegt die Datei schon irgendwo auf der Festplatte, wird ohne
    /// Nachfrage dorthin zurückgeschrieben – nur eine Sitzung, die gar keine Datei hat (ein
    /// leeres Dokument, das erst bearbeitet wird), fragt das Ziel ab.
    /// </summary>
    private async Task SaveAsync()
    {
        if (DataContext is not MainViewModel vm || vm.Session == null) return;
        // A session without a file path asks for a target; otherwise it writes back to the file
        // without asking.
        if (vm.Session.FilePath == null) await SaveAsAsync(); else await vm.SaveAsync(vm.Session.FilePath);
    }

    private async Task SaveAsAsync()
    {
        if (DataContext is not MainViewModel vm || vm.Session == null) return;
        var path = await SaveTargetAsync(vm, Loc.T("bearbeitet"), "pdf", "PDF");
        if (path != null) await vm.SaveAsync(path);
    }

    private async void OnUndoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) await vm.UndoAsync();
    }

    private async void OnRedoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) await vm.RedoAsync();
    }

    private void OnToggleFullscreenClick(object? sender, RoutedEventArgs e) => ToggleFullscreen();

    private void ToggleFullscreen()
        => WindowState = WindowState == WindowState.FullScreen ? WindowState.Normal : WindowState.FullScreen;

    // ------------------------------------------------------------------
    // Seiten- und Dokument-Bearbeitung (Session.Edit).
    // ------------------------------------------------------------------

    private async void OnRotateRightClick(object? sender, RoutedEventArgs e) => await RotateAsync(90);

    /// <summary>
    /// 270° clockwise is a quarter turn to the left.
    /// </summary>
    private async void OnRotateLeftClick(object? sender, RoutedEventArgs e) => await RotateAsync(270);

    private async Task RotateAsync(int degreesClockwise)
    {
        if (DataContext is not MainViewModel vm) return;
        var indices = SelectedPages(vm);
        // A null selection stops the rotation without any edit.
        if (indices == null) return;
        await vm.EditAsync(session => session.RotatePages(indices, degreesClockwise));
    }

    private async void OnInsertBlankClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Inserts after the first entry of the selection list, or at the end when nothing is
        // selected; with [2, 5] the page lands at index 3.
        int at = vm.SelectedPageIndices.Count > 0 ? vm.SelectedPageIndices[0] + 1 : vm.Pages.Count;
        await vm.EditAsync(session => session.InsertBlankPage(at));
    }

    private async void OnInsertFromPdfClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("PDF zum Einfügen wählen"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (path == null) return;

        // Same position rule as for a blank page.
        int at = vm.SelectedPageIndices.Count > 0 ? vm.SelectedPageIndices[0] + 1 : vm.Pages.Count;
        await vm.EditAsync(session => session.InsertPagesFromPdf(path, at));
    }

    private async void OnResizeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not MenuItem item || item.Tag is not string key) return;
        // Unknown tags fall back to A4.
        var (w, h) = key switch
        {
            "A4" => PageSize.A4,
            "A3" => PageSize.A3,
            "Letter" => PageSize.Letter,
            "Legal" => PageSize.Legal,
            _ => PageSize.A4
        };
        // The whole content is replaced by the resized bytes; the message appears only when
        // EditAsync reports a change.
        var changed = await vm.EditAsync(session =>
            session.ReplaceContent(new PdfResizeService().ResizeAll(session.CurrentBytes, w, h)),
            Loc.T("Größe anpassen…"));
        if (changed) vm.ReportInfo(Loc.F($"Seitengröße auf {key} gesetzt."));
    }

    private async void OnPrintClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session == null) return;
        if (!OperatingSystem.IsWindows())
        {
            vm.ReportError(Loc.T("Drucken ist nur unter Windows verfügbar."));
            return;
        }

        // The licence check comes first, so nothing is committed for output that is refused.
        if (!vm.EnsureLicensedForOutput()) return;
        // Pending edits are committed before printing, so the print matches what is shown; if the
        // commit fails, nothing is printed.
        if (!await vm.CommitPendingAsync(true)) return;
        await PrintWindowsAsync(vm);
    }
}
