/*
 * Hooks the code-built item templates, panels and menus into the window, and handles merging,
 * splitting, batch conversion, actions on recently opened files, dropped PDFs, the presentation
 * view, auto-scroll, document properties, help and reading aloud. Most handlers check for a
 * MainViewModel with an open session and then run a dialog. Long work is passed to the session or
 * a service, often through Task.Run, and the result is reported through the view model.
 * Auto-scroll keeps its state in _autoScroll and _autoScrollSpeed: a running timer means scrolling
 * is active, and StopAutoScroll clears it. The speech service in _speech is created on first use
 * and then reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PeDeF.Core;
using PeDeF.Services;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    /// <summary>Setzt die im Code gebauten Vorlagen, Panels und Menüs an ihre Stellen im Fenster.</summary>
    private void InitTemplates()
    {
        // The list items are built by the Build methods only after these templates are set, so
        // this must run before the lists show any items.
        TabList.ItemTemplate = new FuncDataTemplate<MainViewModel>((_, _) => TabEintragErzeugen());
        TabList.ItemsPanel = CreateHorizontalItemsPanel();
        ThumbnailList.ItemTemplate = new FuncDataTemplate<PageThumbnail>((_, _) => BuildThumbnail());
        PageGrid.ItemTemplate = new FuncDataTemplate<PageThumbnail>((_, _) => BuildGridPageCell());
        PageGrid.ItemsPanel = new FuncTemplate<Panel?>(BuildPagesPanel);
        PageList.ItemTemplate = new FuncDataTemplate<PdfPageViewModel>((_, _) => BuildPageCell());
        OutlineList.ItemTemplate = new FuncDataTemplate<OutlineEntry>((_, _) => BuildOutlineItem());
        CommentList.ItemTemplate = new FuncDataTemplate<CommentItem>((_, _) => BuildCommentRow());
        // Attachment and signature rows come from BuildAttachmentRow and BuildSignatureRow, whose
        // buttons rely on the row item as their DataContext.
        AttachmentList.ItemTemplate = new FuncDataTemplate<AttachmentInfo>((_, _) => BuildAttachmentRow());
        SignatureList.ItemTemplate = new FuncDataTemplate<SignatureItem>((_, _) => BuildSignatureRow());
        RecentList.ItemTemplate = new FuncDataTemplate<RecentItem>((_, _) => BuildRecentRow());
        RecentGrid.ItemTemplate = new FuncDataTemplate<RecentItem>((_, _) => BuildRecentCard());
        RecentGrid.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildRecentPanel());
        ZoomMenuButton.Flyout = CreateZoomFlyout();
        ConvertButton.Flyout = CreateConvertMenuFlyout();
        // The tile template is stored as a window resource under "TileTemplate", so it can be
        // looked up by that key.
        Resources["TileTemplate"] = CreateTileTemplate();
    }

    // ──────────────────────────────── Zusammenführen und Aufteilen

    private async void OnMergeClick(object? sender, RoutedEventArgs e)
    {
        // Merging needs an open session. Otherwise the dialog never opens.
        if (DataContext is not MainViewModel { Session: not null } vm) return;
        var sources = await new MergeWindow().ShowDialog<List<MergeSource>?>(this);
        // A cancelled dialog (null) or an empty list ends here.
        if (sources is not { Count: > 0 }) return;
        // Each file is appended in the order of the list, with its chosen pages or all of them.
        if (await vm.EditAsync(s => { foreach (var source in sources) s.AppendPdf(source.Path, source.Pages); },
                Loc.T("Füge zusammen…")))
            vm.ReportInfo(Loc.F($"{sources.Count} Datei(en) angefügt."));
    }

    private async void OnSplitClick(object? sender, RoutedEventArgs e)
    {
        // A read-only document holds its pages unprotected, so splitting it, like extracting, is
        // refused instead of writing copies without the file's protection.
        if (DataContext is not MainViewModel { Session: not null } vm || !vm.EnsureEditable()) return;
        var groups = await new SplitWindow(vm.Pages.Count).ShowDialog<IReadOnlyList<IReadOnlyList<int>>?>(this);
        // The licence is checked only after the user has chosen the groups.
        if (groups is null || !vm.EnsureLicensedForOutput()) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Loc.T("Zielordner") });
        var dir = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        // Pending changes must be committed successfully before splitting, so the files are cut
        // from the current state.
        if (dir is null || !await vm.CommitPendingAsync()) return;
        var session = vm.Session;
        // Without a document name, the output files are based on "dokument".
        var baseName = Path.GetFileNameWithoutExtension(vm.DocumentName ?? "dokument");
        try
        {
            // Writing the files runs on a background thread. Any failure there is reported instead
            // of thrown.
            var files = await Task.Run(() => session.SplitToFiles(groups, dir, baseName));
            vm.ReportInfo(Loc.F($"{files.Count} Dateien erstellt."));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Aufteilen fehlgeschlagen: {ex.Message}"));
        }
    }

    // ──────────────────────────────── Konvertieren

    private async void OnExportXmlClick(object? sender, RoutedEventArgs e)
        => await ExportViaOfficeAsync("xml", "xml", "xml", Loc.T("XML-Datei"));

    /// <summary>„Stapel“: mehrere Dateien auf einmal umwandeln – nach der Lizenzprüfung wie jeder Export.</summary>
    private async void OnBatchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.EnsureLicensedForOutput()) return;
        // The conversion callback receives the file path, the index of the chosen entry in
        // BatchConverter.Targets, and the target folder, which it assumes is set.
        await new BatchWindow(Loc.T("Stapelverarbeitung"),
            Loc.T("Dateien hinzufügen, Ziel wählen und starten – jede Datei wird einzeln umgewandelt."),
            Loc.T("Umwandeln in"), BatchConverter.Targets.Select(t => t.Label).ToList(), 0,
            ["*.pdf", "*.doc", "*.docx", "*.odt", "*.rtf", "*.xls", "*.xlsx", "*.ods", "*.ppt", "*.pptx", "*.odp",
             "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.tif", "*.tiff", "*.webp"],
            true,
            (path, choice, folder) => BatchConverter.ConvertAsync(path, BatchConverter.Targets[choice].Target, folder!))
            .ShowDialog(this);
    }

    // ──────────────────────────────── Zuletzt geöffnet: Aktionen

    /// <summary>Öffnet die Datei aus der Liste und führt dann die gewählte Aktion aus.</summary>
    private async void OnRecentActionClick(object? sender, RoutedEventArgs e)
    {
        // The action name comes from the sender's Tag. The file is opened first and the action is
        // carried out afterwards.
        if (RecentOf(sender) is not { } recent || (sender as Control)?.Tag is not string action) return;
        await OpenRecentPathAsync(recent.Path);
        // The action runs only if the active tab now shows that same file, so a failed open does
        // nothing more.
        if (_shell.Active is not { } vm || !PathsEqual(vm.CurrentPath, recent.Path)) return;
        var args = new RoutedEventArgs();
        switch (action)
        {
            case "word": OnExportWordClick(this, args); break;
            case "excel": OnExportExcelClick(this, args); break;
            case "ppt": OnExportPptClick(this, args); break;
            case "png": OnExportImagesClick(this, args); break;
            case "jpeg": OnExportJpegClick(this, args); break;
            case "text": OnExportTextClick(this, args); break;
            case "html": OnExportHtmlClick(this, args); break;
            case "rtf": OnExportRtfClick(this, args); break;
            // The compress handler gets a throwaway Control as sender whose Tag holds the text
            // "Normal".
            case "compress": OnCompressClick(new Control { Tag = nameof(CompressionLevel.Normal) }, args); break;
            case "merge": OnMergeClick(this, args); break;
            case "split": OnSplitClick(this, args); break;
        }
    }

    /// <summary>
    /// Both paths are made absolute before comparing. Case is ignored only on Windows, and a null
    /// current path never matches.
    /// </summary>
    private static bool PathsEqual(string? a, string b)
        => a is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // ──────────────────────────────── Dateien auf das Fenster ziehen

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A copy cursor is offered only when at least one droppable PDF is being dragged.
        e.DragEffects = DroppedPdfs(e).Any() ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        // The list is taken first, and the files are then opened one after another.
        foreach (var path in DroppedPdfs(e).ToList())
            await OpenPathAsync(path);
    }

    /// <summary>
    /// Only local, existing paths ending in ".pdf" in any letter case count as droppable.
    /// </summary>
    private static IEnumerable<string> DroppedPdfs(DragEventArgs e)
        => (e.Data.GetFiles() ?? [])
            .Select(f => f.TryGetLocalPath())
            .OfType<string>()
            .Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(p));

    // ──────────────────────────────── Ansicht: Präsentation und automatisches Scrollen

    private async void OnSlideShowClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Pages.Count == 0) return;
        var pages = vm.Pages.Select(p => p.Image).OfType<Avalonia.Media.Imaging.Bitmap>().ToList();
        // The presentation starts only when every page already has a bitmap. If any page is not
        // rendered, nothing happens.
        if (pages.Count != vm.Pages.Count) return;
        // The page shown last becomes the current page.
        var last = await new PresentationWindow(pages, vm.CurrentPageIndex).ShowDialog<int?>(this);
        // A null result leaves the current page unchanged.
        if (last is { } index) vm.GoToPage(index);
    }

    /// <summary>Scrollt den Betrachter gleichmäßig nach unten; Tag = Geschwindigkeit.</summary>
    private void OnAutoScrollClick(object? sender, RoutedEventArgs e)
    {
        // A second click while scrolling is running stops it instead of starting a new timer.
        if (StopAutoScroll()) return;
        // The Tag is parsed with the invariant culture and defaults to 2. At 30 ms per tick that
        // is about 67 units per second.
        _autoScrollSpeed = double.TryParse((sender as Control)?.Tag as string, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var speed) ? speed : 2;
        _autoScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _autoScroll.Tick += (_, _) =>
        {
            // The viewer is looked up by name on every tick, and a tick without it does nothing.
            if (this.FindControl<ScrollViewer>("ViewerScroll") is not { } viewer) return;
            var next = viewer.Offset.Y + _autoScrollSpeed;
            // At the end of the document the scrolling stops by itself.
            if (next >= viewer.Extent.Height - viewer.Viewport.Height) StopAutoScroll();
            // The offset never passes the bottom, and Math.Max keeps it at 0 when the content is
            // shorter than the viewport. With extent 1000, viewport 400, offset 598 and speed 2,
            // the next offset is 600: scrolling stops and the offset is set to 600.
            viewer.Offset = viewer.Offset.WithY(Math.Min(next, Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height)));
        };
        _autoScroll.Start();
    }

    /// <summary>Hält das automatische Scrollen an; true, wenn es lief.</summary>
    private bool StopAutoScroll()
    {
        if (_autoScroll is null) return false;
        _autoScroll.Stop();
        _autoScroll = null;
        return true;
    }

    // ──────────────────────────────── Dokumenteigenschaften, Hilfe, Vorlesen

    private async void OnInfoClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm) return;
        PdfDetails details;
        // The properties are read off the UI thread. A read error is reported and no dialog opens.
        try { details = await Task.Run(() => new PdfMetadataService().ReadDetails(vm.Session.CurrentBytes)); }
        catch (Exception ex) { vm.ReportError(Loc.F($"Eigenschaften nicht lesbar: {ex.Message}")); return; }
        // A password takes precedence over an edit restriction, and the label "Keiner" appears
        // only if neither applies.
        var protection = vm.OpenedWithPassword ? Loc.T("Kennwortgeschützt")
            : vm.IsRestricted ? Loc.T("Gegen Änderungen geschützt") : Loc.T("Keiner");
        var changed = await new DocumentInfoWindow(vm.DocumentName ?? string.Empty, details, protection, !vm.IsRestricted)
            .ShowDialog<PdfDescription?>(this);
        // A null result means nothing was changed. The new description is applied as one edit
        // step.
        if (changed is not null && await vm.EditAsync(s => s.SetDescription(changed)))
            vm.ReportInfo(Loc.T("Dokumenteigenschaften geändert – jetzt Speichern."));
    }

    private async void OnUserGuideClick(object? sender, RoutedEventArgs e) => await new HelpWindow().ShowDialog(this);

    private void OnReadAloudClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm) return;
        // Reading aloud is offered only on Windows, and elsewhere it is reported as unavailable.
        if (!OperatingSystem.IsWindows())
        {
            vm.ReportError(Loc.T("Vorlesen steht nur unter Windows zur Verfügung."));
            return;
        }
        var menu = new MenuFlyout();
        foreach (var (label, scope) in new[] { (Loc.T("Diese Seite"), ReadScope.Page),
                     (Loc.T("Ab dieser Seite"), ReadScope.FromPage), (Loc.T("Ganzes Dokument"), ReadScope.Document) })
            menu.Items.Add(Item(label, async () => await ReadAloudAsync(vm, scope)));
        // The menu opens at the button that was clicked, or at the window when there is no sender
        // control.
        menu.ShowAt(sender as Control ?? this);
    }

    private async Task ReadAloudAsync(MainViewModel vm, ReadScope scope)
    {
        if (vm.Session is not { } session || !OperatingSystem.IsWindows()) return;
        // For a 10-page document with current index 3, Page reads page 3 only, FromPage reads
        // pages 3 to 9, and Document reads pages 0 to 9.
        int first = scope == ReadScope.Document ? 0 : vm.CurrentPageIndex;
        int last = scope == ReadScope.Page ? vm.CurrentPageIndex : vm.Pages.Count - 1;
        // Words of each page are grouped into lines on a background thread, and all lines are
        // joined with line breaks.
        var text = await Task.Run(() =>
        {
            var service = new PdfTextService();
            return string.Join(Environment.NewLine, Enumerable.Range(first, last - first + 1)
                .SelectMany(i => PdfTextService.GroupIntoLines(service.GetWords(session.CurrentBytes, i)).Select(l => l.Text)));
        });
        // If the selected pages contain no text, an info message is shown instead of starting
        // speech.
        if (string.IsNullOrWhiteSpace(text))
        {
            vm.ReportInfo(Loc.T("Auf diesen Seiten steht kein Text zum Vorlesen."));
            return;
        }
        // The speech service is created once and reused, with the voice and rate from the current
        // settings.
        _speech ??= new PeDeF.Speech.SpeechService();
        _speech.Speak(text, AppState.Current.Settings.ReadVoice, AppState.Current.Settings.ReadRate);
        vm.ReportInfo(Loc.T("Liest vor… (Esc beendet)"));
    }
}
