/*
 * Handles the main window's interactions for form fields, page management, protection and signing,
 * autosave with crash recovery, and drag reordering of page thumbnails and tabs. Most handlers
 * first check that the DataContext is a MainViewModel, often with an open session. They then show
 * a dialog or flyout and pass the result to view model methods such as EditAsync, reporting the
 * outcome through ReportInfo or ReportError. Page insertion converts picked images and office
 * files to PDFs in a private work directory, inserts them in one edit, and deletes the directory
 * in a finally block. Thumbnail dragging shares _dragThumb, _dropThumb, _dragOrigin and _dragging
 * across the pressed, moved and released handlers, which rely on running in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PeDeF.Services;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    // ----- Form fields ------------------------------------------------------------------

    private async void OnFormFieldClicked(AnnotationOverlay overlay, FormArea area)
    {
        // Reacts only to overlays whose visual root is this window, and only once the view model
        // confirms the document may be edited.
        if ((overlay.GetVisualRoot() as Window) != this || DataContext is not MainViewModel vm || !vm.EnsureEditable())
            return;

        // field can be null when no field of that name is known, so every branch below treats it
        // as optional.
        var field = vm.FormFieldOf(area.FieldName);
        switch (area.Kind)
        {
            case FormFieldKind.Text:
            {
                var text = await new TextPromptWindow(area.FieldName, Loc.T("Feldinhalt:"), field?.Text,
                    Loc.T("Übernehmen"), null).ShowDialog<string?>(this);
                // Writes only if the prompt was not cancelled and the text changed. A missing
                // current value counts as empty, so confirming an empty prompt on an empty field
                // does nothing.
                if (text != null && text != (field?.Text ?? string.Empty))
                    await vm.SetFormTextAsync(area, text);
                return;
            }
            case FormFieldKind.CheckBox:
                // Toggles the box by passing true unless the field is already checked, so an
                // unknown field becomes checked.
                await vm.SetFormCheckAsync(area, field is not { Checked: true });
                return;
            case FormFieldKind.Radio:
                // A radio area without an option breaks out to the "cannot be filled here" message
                // after the switch.
                if (area.Option is { } option)
                {
                    await vm.SetFormChoiceAsync(area, option);
                    return;
                }
                break;
            case FormFieldKind.Combo:
            case FormFieldKind.List:
            {
                var options = field?.Options;
                // A null or empty option list breaks out to the message. Otherwise field is known
                // to be non-null, and each option becomes a flyout item, with the current value
                // marked by a check mark.
                if (options is { Count: > 0 })
                {
                    var menu = new MenuFlyout();
                    foreach (var value in options)
                        menu.Items.Add(Item(value == field!.Text ? "✓ " + value : value,
                            async () => await vm.SetFormChoiceAsync(area, value), null));
                    menu.ShowAt(overlay, true);
                    return;
                }
                break;
            }
            case FormFieldKind.Signature:
                // An already signed field opens the signatures side panel instead of signing it
                // again.
                if (area.Signed)
                {
                    vm.SidePanel = SidePanel.Signatures;
                    return;
                }
                await SignWithCertificateAsync(vm, area);
                return;
        }
        // Reached only through a break: a radio without option, a combo or list without options,
        // or a kind the switch does not handle.
        vm.ReportInfo(Loc.F($"Feld „{area.FieldName}“ lässt sich hier nicht ausfüllen."));
    }

    private void OnFormSymbolClick(object? sender, RoutedEventArgs e)
    {
        // Needs an open document and a button whose CommandParameter is a string. The symbol is
        // stored for the Symbol tool, and the next click on the page places it.
        if (DataContext is not MainViewModel { HasDocument: true } vm || sender is not Button { CommandParameter: string symbol })
            return;
        vm.PendingSymbol = symbol;
        vm.ActiveTool = AnnotationTool.Symbol;
        vm.ReportInfo(Loc.T("Formularsymbol: auf die gewünschte Stelle klicken (Esc beendet)."));
    }

    // ----- Pages ------------------------------------------------------------------------

    private async Task<IReadOnlyList<int>?> AskPagesAsync(MainViewModel vm, string title, string label, string okButton)
    {
        // The preset is the formatted selection when pages are selected, otherwise the current
        // page in 1-based form. For example, current index 4 gives "5".
        var preset = vm.SelectedPageIndices.Count > 0
            ? PageRange.Format(vm.SelectedPageIndices)
            : (vm.CurrentPageIndex + 1).ToString();
        // Yields null when the dialog is cancelled, and every caller treats null as abort.
        return await new PageRangeWindow(title, label, okButton, vm.Pages.Count, preset).ShowDialog<IReadOnlyList<int>?>(this);
    }

    private void OnPageRangeBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not MainViewModel vm || sender is not TextBox box)
            return;
        // Marked handled before parsing, so Enter is consumed even when the range turns out
        // invalid.
        e.Handled = true;
        try
        {
            // The parsed values are 0-based indices, matched against Number - 1. For example,
            // thumbnail number 3 is selected when the set contains 2.
            var selected = PageRange.Parse(box.Text, vm.Pages.Count).ToHashSet();
            foreach (var thumb in vm.Thumbnails)
                thumb.IsSelected = selected.Contains(thumb.Number - 1);
            vm.ReportInfo(Loc.F($"{selected.Count} Seite(n) ausgewählt."));
        }
        catch (FormatException ex)
        {
            // A malformed range only reports the parser's message and leaves the current selection
            // untouched.
            vm.ReportError(ex.Message);
        }
    }

    private async void OnDeletePagesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm)
            return;
        var pages = await AskPagesAsync(vm, Loc.T("Seiten löschen"), Loc.T("Welche Seiten sollen gelöscht werden?"), Loc.T("Löschen"));
        if (pages == null)
            return;
        // Refuses a request covering as many pages as the document has, so at least one page
        // remains.
        if (pages.Count >= vm.Pages.Count)
        {
            vm.ReportError(Loc.T("Es können nicht alle Seiten gelöscht werden."));
            return;
        }
        // EditAsync returns whether the edit succeeded, and only then is the count reported.
        if (await vm.EditAsync(s => s.DeletePages(pages), null))
            vm.ReportInfo(Loc.F($"{pages.Count} Seite(n) gelöscht."));
    }

    private async void OnExtractPagesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm || !vm.EnsureEditable())
            return;
        var pages = await AskPagesAsync(vm, Loc.T("Seiten extrahieren"),
            Loc.T("Welche Seiten sollen als eigenes PDF gespeichert werden?"), Loc.T("Extrahieren"));
        if (pages == null)
            return;
        // The target is asked for before pending changes are committed, so cancelling the save
        // dialog changes nothing.
        var target = await SaveTargetAsync(vm, Loc.T("auszug"), "pdf", "PDF");
        if (target == null)
            return;
        // Pending changes must commit successfully before exporting; if they do not, the export
        // does not start.
        if (!await vm.CommitPendingAsync(false))
            return;
        try
        {
            // The session is captured in a local before the background run, so the lambda works on
            // this instance.
            var session = vm.Session;
            await Task.Run(() => session.ExportPages(pages, target));
            vm.ReportInfo(Loc.F($"Seiten exportiert: {Path.GetFileName(target)}"));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Export fehlgeschlagen: {ex.Message}"));
        }
    }

    /// <summary>Behind the first selected page, otherwise at the end.</summary>
    private static int InsertPosition(MainViewModel vm) =>
        vm.SelectedPageIndices.Count > 0 ? vm.SelectedPageIndices[0] + 1 : vm.Pages.Count;

    /// <summary>
    /// Each extension gets a "*" prefix, so ".png" becomes "*.png". Entries without a local path
    /// are dropped, and a cancelled picker yields an empty list, which InsertFilesAsync ignores.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickFilesAsync(string title, string typeName, IEnumerable<string> extensions)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType(typeName) { Patterns = extensions.Select(x => "*" + x).ToList() }],
        });
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    private async void OnInsertFromImageClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm)
            return;
        var files = await PickFilesAsync(Loc.T("Bilder als Seiten einfügen"), Loc.T("Bilder"), ImageExtensions);
        await InsertFilesAsync(vm, files, InsertPosition(vm));
    }

    private async void OnInsertFromOfficeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm)
            return;
        var files = await PickFilesAsync(Loc.T("Dokument als Seiten einfügen"), Loc.T("Office-Dokumente"), OfficeExtensions);
        await InsertFilesAsync(vm, files, InsertPosition(vm));
    }

    private async void OnInsertFromScannerClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm)
            return;
        // Scanning is offered only on Windows. Elsewhere it reports an error and creates no work
        // directory.
        if (!OperatingSystem.IsWindows())
        {
            vm.ReportError(Loc.T("Scannen steht nur unter Windows zur Verfügung."));
            return;
        }
        // The scan is written into a private work directory that finally deletes. Insertion is
        // awaited first, so the file is still there while pages are inserted.
        var work = CreatePrivateWorkDir();
        try
        {
            // A null result means nothing was scanned, and nothing is inserted.
            var scan = ScannerService.Acquire(work);
            if (scan != null)
                await InsertFilesAsync(vm, [scan], InsertPosition(vm));
        }
        catch (Exception ex)
        {
            // Messages of InvalidOperationException are shown as they are, while other failures
            // get a "scanning failed" prefix.
            vm.ReportError(ex is InvalidOperationException ? ex.Message : Loc.F($"Scannen fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            TryDeleteDir(work);
        }
    }

    /// <summary>Converts images and office documents to PDF first, then inserts everything at <paramref name="at"/>
    /// in the given order.</summary>
    private async Task InsertFilesAsync(MainViewModel vm, IReadOnlyList<string> paths, int at)
    {
        // An empty file list or a missing session returns before any work directory is created.
        if (paths.Count == 0 || vm.Session == null)
            return;
        var work = CreatePrivateWorkDir();
        try
        {
            var pdfs = new List<string>();
            vm.ReportInfo(Loc.T("Bereite Seiten vor…"));
            foreach (var path in paths)
            {
                // The extension is lower-cased, so "Scan.PDF" is treated like "scan.pdf".
                var ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".pdf")
                {
                    // PDF files are inserted from their own location without conversion.
                    pdfs.Add(path);
                }
                else if (ImageExtensions.Contains(ext))
                {
                    // Names use the current count, so a third file with two already collected
                    // becomes bild-2.pdf, unique within the work directory.
                    var target = Path.Combine(work, $"bild-{pdfs.Count}.pdf");
                    await Task.Run(() => new PdfExportService().ImagesToPdf([path], target));
                    pdfs.Add(target);
                }
                else if (OfficeExtensions.Contains(ext))
                {
                    var office = new OfficeConversionService();
                    // A missing converter aborts the whole batch before any page is inserted,
                    // because EditAsync runs only after the loop.
                    if (!office.IsAvailable)
                    {
                        vm.ReportError(Loc.T("Für Office-Dokumente wird LibreOffice benötigt (nicht gefunden)."));
                        return;
                    }
                    // Each office file gets its own output folder office-N, and the path returned
                    // by the converter is the one inserted.
                    pdfs.Add(await office.ConvertAsync(path, "pdf", Path.Combine(work, $"office-{pdfs.Count}"), null, default));
                }
                else
                {
                    // An unsupported file also aborts the whole batch with nothing inserted.
                    vm.ReportError(Loc.F($"„{Path.GetFileName(path)}“ kann nicht als Seite eingefügt werden."));
                    return;
                }
            }

            // All files go in through a single edit. With files A and B at position 2, B is
            // inserted at 2 first, then A at 2 pushes B behind it, giving A then B.
            if (await vm.EditAsync(s =>
                {
                    // Inserting at the same position in reverse keeps the original order.
                    foreach (var pdf in Enumerable.Reverse(pdfs))
                        s.InsertPagesFromPdf(pdf, at, null);
                }, Loc.T("Füge Seiten ein…")))
                vm.ReportInfo(Loc.F($"{pdfs.Count} Datei(en) als Seiten eingefügt."));
        }
        catch (Exception ex)
        {
            // Conversion and insertion errors are reported here, and the finally block still
            // removes the work directory.
            vm.ReportError(Loc.F($"Einfügen fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            TryDeleteDir(work);
        }
    }

    // ----- Page grid: reordering by drag & drop -----------------------------------------

    private static PageThumbnail? ThumbAt(object? source) =>
        (source as Visual)?.GetSelfAndVisualAncestors().OfType<Control>()
            .Select(c => c.DataContext).OfType<PageThumbnail>().FirstOrDefault();

    /// <summary>
    /// Presses on buttons inside the grid are ignored so the buttons keep their own behaviour.
    /// Otherwise the thumbnail under the pointer and the start point are recorded, and _dragging is
    /// reset.
    /// </summary>
    private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control grid || !e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed || e.Source is Button)
            return;
        _dragThumb = ThumbAt(e.Source);
        _dragOrigin = e.GetPosition(grid);
        _dragging = false;
    }

    private void OnGridPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragThumb == null || sender is not Control grid)
            return;
        var position = e.GetPosition(grid);
        if (!_dragging)
        {
            // A drag starts only after moving at least 8 pixels on either axis. Moving 5 right and
            // 7 down stays a click.
            if (Math.Abs(position.X - _dragOrigin.X) < 8 && Math.Abs(position.Y - _dragOrigin.Y) < 8)
                return;
            _dragging = true;
            // Capturing the pointer keeps move and release events coming to the grid even when the
            // pointer leaves it.
            e.Pointer.Capture(grid);
        }
        // Hit-tests at the pointer to find the thumbnail beneath it. SetDropTarget turns the
        // dragged thumbnail itself into no target.
        SetDropTarget(ThumbAt(grid.InputHitTest(position)));
    }

    private async void OnGridPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // State is copied and then cleared first, so every release resets the drag and removes the
        // highlight, even when no drag started.
        var source = _dragThumb;
        var target = _dropThumb;
        var wasDragging = _dragging;
        _dragThumb = null;
        _dragging = false;
        SetDropTarget(null);
        // Without a real drag, the event is left unhandled so normal tap and selection handling
        // still applies.
        if (!wasDragging)
            return;
        e.Pointer.Capture(null);
        e.Handled = true;
        // Numbers are converted to 0-based indices, so dragging thumbnail 2 onto thumbnail 5 calls
        // MovePage(1, 4). Dropping on empty space or on the source does nothing.
        if (DataContext is MainViewModel vm && source != null && target != null && target != source)
            await vm.EditAsync(s => s.MovePage(source.Number - 1, target.Number - 1), null);
    }

    private void SetDropTarget(PageThumbnail? target)
    {
        // The dragged thumbnail is never highlighted as its own drop target.
        if (target == _dragThumb)
            target = null;
        // An unchanged target returns early, so repeated move events do not toggle the flags.
        if (target == _dropThumb)
            return;
        // Clears the previous highlight so that at most one thumbnail is marked at a time.
        if (_dropThumb != null)
            _dropThumb.IsDropTarget = false;
        _dropThumb = target;
        if (target != null)
            target.IsDropTarget = true;
    }

    private void OnGridThumbDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not Control { DataContext: PageThumbnail thumb })
            return;
        // Closes the grid view, then navigates to the page's 0-based index.
        vm.PageGridVisible = false;
        vm.GoToPage(thumb.Number - 1);
    }

    // ----- Protection & signatures ------------------------------------------------------

    /// <summary>Asks for the permissions password when the document is protected against changes.</summary>
    private async Task<bool> EnsureUnlockedAsync(MainViewModel vm)
    {
        // With no session or no change restriction, the document counts as unlocked without
        // asking.
        if (vm.Session is not { IsRestricted: true })
            return true;
        var password = await new PasswordPromptWindow(
            Loc.T("Dieses Dokument ist gegen Änderungen geschützt. Berechtigungspasswort eingeben:")).ShowDialog<string?>(this);
        // A cancelled or empty password returns false without calling UnlockAsync.
        return !string.IsNullOrEmpty(password) && await vm.UnlockAsync(password);
    }

    private async void OnEncryptClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm || !await EnsureUnlockedAsync(vm))
            return;
        // A null result means the dialog was cancelled. The message appears only when
        // SetProtection accepts the settings, which take effect on the next save.
        var protection = await new ProtectWindow().ShowDialog<PdfProtection?>(this);
        if (protection != null && vm.SetProtection(protection))
            vm.ReportInfo(Loc.T("Schutz gesetzt – beim Speichern wird das PDF verschlüsselt."));
    }

    private async void OnRemovePasswordClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Session: not null } vm || !await EnsureUnlockedAsync(vm))
            return;
        // Passing null clears the protection. As with encrypting, the permissions password must be
        // given first if the document is restricted.
        if (vm.SetProtection(null))
            vm.ReportInfo(Loc.T("Schutz entfernt – beim Speichern unverschlüsselt."));
    }

    private async void OnDigitalIdsClick(object? sender, RoutedEventArgs e)
    {
        // The byte array returned by the dialog is not used here.
        await new DigitalIdWindow(false).ShowDialog<byte[]?>(this);
    }

    private void OnCheckSignaturesClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.SidePanel = SidePanel.Signatures;
    }

    private async void OnCertSignClick(object? sender, RoutedEventArgs e)
    {
        // Passes no form area, unlike OnFormFieldClicked, which passes the clicked unsigned
        // signature field.
        if (DataContext is MainViewModel vm)
            await SignWithCertificateAsync(vm, null);
    }

    private async void OnSignatureFieldDrawn(AnnotationOverlay overlay, Rect area)
    {
        // Uses the same own-window check as form clicks, and also requires the overlay to belong
        // to a page view model.
        if ((overlay.GetVisualRoot() as Window) != this || DataContext is not MainViewModel vm
            || overlay.DataContext is not PdfPageViewModel page)
            return;
        // The drawn rectangle is passed unchanged. On success the tool is reset, so the next drag
        // does not draw another field.
        if (await vm.EditPageAsync(page.Index, s => s.AddSignatureField(page.Index, area.X, area.Y, area.Width, area.Height)))
        {
            vm.ActiveTool = AnnotationTool.None;
            vm.ReportInfo(Loc.T("Signaturfeld angelegt – anklicken, um dort mit einer digitalen ID zu signieren."));
        }
    }

    // ----- Autosave & recovery ----------------------------------------------------------

    /// <summary>Periodically autosaves every open, unsaved document (0 = off).</summary>
    internal static void ConfigureAutoSave()
    {
        // Any running timer is stopped and dropped first, so calling this again after a settings
        // change never leaves two timers running.
        _autoSaveTimer?.Stop();
        _autoSaveTimer = null;
        var minutes = AppState.Current.Settings.AutoSaveMinutes;
        if (minutes <= 0)
        {
            // Feature off: a running mode must not keep a snapshot around.
            AppState.Current.Recovery.Clear();
            return;
        }
        // The interval is clamped to 1–120 minutes, so a setting of 300 runs every 120 minutes.
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Math.Clamp(minutes, 1, 120)) };
        _autoSaveTimer.Tick += async (_, _) =>
        {
            // ToList takes a snapshot of all documents across open windows, so windows or tabs
            // changing during the awaits do not disturb enumeration. Documents are saved one after
            // another.
            foreach (var vm in OpenWindows.SelectMany(w => w._shell.Documents).ToList())
                await vm.AutoSaveAsync();
        };
        _autoSaveTimer.Start();
    }

    /// <summary>After an unclean exit: offers to bring back unsaved changes as restored tabs, or discards them.</summary>
    internal async Task OfferRecoveryAsync()
    {
        var store = AppState.Current.Recovery;
        // With nothing pending, no dialog is shown.
        var pending = store.Pending();
        if (pending.Count == 0) return;

        // Lists at most three names and appends " …" when there are more. Five entries show three
        // names followed by the ellipsis.
        var names = string.Join(", ", pending.Take(3).Select(p => p.Name)) + (pending.Count > 3 ? " …" : string.Empty);
        var restore = await new ConfirmWindow(Loc.F(
            $"PeDeF wurde beim letzten Mal nicht ordentlich beendet. {pending.Count} nicht gespeicherte(s) Dokument(e) wiederherstellen?\n{names}"),
            Loc.T("Wiederherstellen")).ShowDialog<bool>(this);

        // Declining discards every recovery entry.
        if (!restore)
        {
            store.Clear();
            return;
        }
        // Entries open one after another in new tabs. A failed load returns false before
        // AdoptRecovered, so that entry is not taken over.
        foreach (var entry in pending)
            await OpenInNewTab(async vm =>
            {
                // The recovered copy is opened, then taken over under the original path.
                if (!await vm.LoadPdfAsync(store.FileOf(entry), null, remember: false)) return false;
                vm.AdoptRecovered(entry);
                return true;
            });
    }

    private static bool IsEncrypted(string path)
    {
        // Any exception while checking counts as not encrypted.
        try { return new PdfSecurityService().IsEncrypted(path); }
        catch { return false; }
    }

    // ----- Tab strip: reordering by drag & drop ----------------------------------------

    private static MainViewModel? TabAt(object? source) =>
        (source as Visual)?.GetSelfAndVisualAncestors().OfType<Control>()
            .Select(c => c.DataContext).OfType<MainViewModel>().FirstOrDefault();

    /// <summary>
    /// Only presses with the left button start tracking. The tab is found by walking up the visual
    /// tree to the first MainViewModel DataContext, and the origin and flag are reset as in the
    /// page grid.
    /// </summary>
    private void OnTabStripPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control strip)
            return;
        if (!e.GetCurrentPoint(strip).Properties.IsLeftButtonPressed)
            return;
        var tab = TabAt(e.Source);
        // Only actual documents are draggable — the start tab stays put.
        _dragTab = tab is { IsStartTab: false } ? tab : null;
        _dragTabOrigin = e.GetPosition(strip);
        _draggingTab = false;
    }
}
