/*
 * Adds the main window's handlers for printing, OCR, exporting to office, image and text formats,
 * importing images and office files, thumbnail page operations, zoom, page layout and the settings
 * and license dialogs. Most export and OCR handlers follow the same order: check the view model
 * and its session, ask for a target, commit pending edits, set IsLoading, and run the heavy work
 * inside Task.Run. That work uses a private work directory that is deleted in finally, and the
 * handler then reports success or the error and clears IsLoading. Results that change the document
 * go back through vm.EditAsync, and imports open in a new tab through OpenInNewTab. View-model
 * property changes drive ApplyViewMode and ReapplyFit so the page list always matches the chosen
 * view mode.
 */
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PeDeF.Core;
using PeDeF.Printing;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The attribute limits this method to Windows. It collects printers, page sizes and page
    /// images from the view model and lets the dialog produce PrintOptions. It then renders and
    /// spools each chosen page on a pool thread.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private async System.Threading.Tasks.Task PrintWindowsAsync(MainViewModel vm)
    {
        // 1) Drucker erfassen
        var printers = PrintService.InstalledPrinters();
        // With no printers installed the dialog is never shown.
        if (printers.Count == 0)
        {
            vm.ReportError(PeDeF.Core.Loc.T("Keine Drucker gefunden."));
            return;
        }

        // The null-forgiving operator only silences the compiler, so a caller must make sure a
        // document is open before calling.
        var session = vm.Session!;

        // 2) Seitenformate der Originalseiten
        var sizes = vm.Pages.Select(p => (p.WidthPt, p.HeightPt)).ToList();

        // 3) Voransichten aus den Seitenbildern
        var thumbs = vm.Pages.Select(p => p.Image).ToList();

        // The dialog receives the page sizes, the page images, the current page index and the
        // selected page indices.
        var source = new PrintSource(sizes, thumbs, vm.CurrentPageIndex, vm.SelectedPageIndices);

        // 4) Dialog
        var dialog = new PrintDialogWindow(
            printers,
            PrintService.DefaultPrinter(),
            source,
            printerName => PrintService.PaperSizes(printerName),
            printerName => PrintService.CanDuplex(printerName));
        // A null result ends printing with no rendering and no message.
        var options = await dialog.ShowDialog<PrintOptions?>(this);
        if (options is null)
            return;

        // 5) An den Spooler senden – Rendern im Thread-Pool.
        byte[] bytes = session.CurrentBytes;
        // One renderer instance is shared by every page callback of this print job.
        var renderer = new PeDeF.Core.PdfRenderService();
        vm.IsLoading = true;
        try
        {
            // Print takes synchronous callbacks, so the async render is waited on with
            // GetAwaiter().GetResult(). This runs on a pool thread, not the UI thread. The size
            // callback indexes the list captured before the dialog, so page is a zero-based index
            // into the original pages.
            await System.Threading.Tasks.Task.Run(() =>
            {
                new PrintService().Print(
                    options,
                    page => renderer.RenderPageBytesAsync(bytes, page, null, 200, options.WithComments)
                                    .GetAwaiter().GetResult(),
                    page => sizes[page]);
            });
            // The page count in the message comes from the options the dialog returned, not from
            // the document.
            vm.ReportInfo(Loc.F($"An „{options.PrinterName}“ gesendet ({options.Pages.Count} Seiten)."));
        }
        catch (System.Exception ex)
        {
            vm.ReportError(Loc.F($"Drucken fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            // Runs on success and on failure, so the busy indicator can never stay on.
            vm.IsLoading = false;
        }
    }

    /// <summary>
    /// This handler and the crop handler leave every check to the view model methods they call.
    /// </summary>
    private async void OnApplyRedactionsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        await vm.ApplyRedactionsAsync();
    }

    private async void OnApplyCropClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        await vm.ApplyCropAsync();
    }

    private async void OnOcrClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null) return;
        // Commits pending edits first so that OCR reads CurrentBytes with those edits included. A
        // false result aborts the OCR without a message here.
        if (!await vm.CommitPendingAsync()) return;

        var session = vm.Session;
        // Progress<T> posts each report to the context captured when it was created, so the status
        // text is set on the UI thread even though OCR runs in the pool.
        var progress = new Progress<(int page, int pageCount)>(p =>
            vm.ReportInfo(Loc.F($"OCR läuft: Seite {p.page} von {p.pageCount}…")));

        vm.IsLoading = true;
        // Stays null when OCR throws, which keeps the document untouched in that case.
        byte[]? result = null;
        try
        {
            result = await System.Threading.Tasks.Task.Run(async () =>
            {
                // Each run gets its own directory holding the input copy and the OCR output, and
                // the directory is removed in finally.
                var work = CreatePrivateWorkDir();
                try
                {
                    var inputPdf = WriteTemp(work, session.CurrentBytes);
                    var tempOut = Path.Combine(work, "durchsuchbar.pdf");

                    // The engine is set to German plus English recognition and is disposed when
                    // the lambda ends.
                    using var engine = new TesseractOcrEngine("deu+eng");
                    var ocr = new PdfOcrService();
                    await ocr.MakeSearchableAsync(inputPdf, tempOut, engine, progress: progress);

                    // The bytes are read into memory before finally deletes the directory that
                    // holds the file.
                    return File.ReadAllBytes(tempOut);
                }
                finally
                {
                    TryDeleteDir(work);
                }
            });
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"OCR fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            vm.IsLoading = false;
        }

        if (result is not null)
        {
            // The document is replaced only after IsLoading is cleared, and it goes through
            // EditAsync like every other change to the document.
            await vm.EditAsync(s => s.ReplaceContent(result));
            vm.ReportInfo(Loc.T("Durchsuchbares PDF erzeugt – Text liegt als unsichtbare Ebene über den Seiten."));
        }
    }

    private async void OnExportWordClick(object? sender, RoutedEventArgs e)
        => await ExportViaOfficeAsync("word", "docx", "docx", Loc.T("Word-Dokument"));

    private async void OnExportHtmlClick(object? sender, RoutedEventArgs e)
        => await ExportViaOfficeAsync("html", "html:XHTML Writer File:UTF8", "html", Loc.T("HTML-Datei"));

    private async void OnExportRtfClick(object? sender, RoutedEventArgs e)
        => await ExportViaOfficeAsync("rtf", "rtf", "rtf", Loc.T("RTF-Dokument"));

    /// <summary>
    /// Presentations use the Impress PDF import filter. The other formats fall back to the default
    /// Writer import filter of ExportViaOfficeAsync.
    /// </summary>
    private async void OnExportPptClick(object? sender, RoutedEventArgs e)
        => await ExportViaOfficeAsync(Loc.T("praesentation"), "pptx:Impress MS PowerPoint 2007 XML",
            "pptx", Loc.T("PowerPoint-Präsentation"), inputFilter: "impress_pdf_import");

    /// <summary>Wandelt den aktuellen Stand des PDFs per LibreOffice in das Zielformat
    /// und speichert das Ergebnis am gewählten Ziel.</summary>
    private async System.Threading.Tasks.Task ExportViaOfficeAsync(
        string suffix, string libreFormat, string extension, string typeName,
        string inputFilter = "writer_pdf_import")
    {
        // suffix and typeName are passed to SaveTargetAsync, libreFormat is the converter's output
        // format, and inputFilter chooses how the PDF is imported.
        if (DataContext is not MainViewModel vm || vm.Session is null) return;
        var office = new OfficeConversionService();
        // Availability is checked before the save dialog, so the user is not asked for a target
        // that could never be written.
        if (!office.IsAvailable)
        {
            vm.ReportError(Loc.T("Für die Konvertierung wird LibreOffice benötigt (nicht gefunden)."));
            return;
        }
        var target = await SaveTargetAsync(vm, suffix, extension, typeName);
        if (target is null) return;
        // Pending edits are committed only after a target is chosen, so cancelling the dialog
        // leaves them pending.
        if (!await vm.CommitPendingAsync()) return;

        var session = vm.Session;
        vm.IsLoading = true;
        try
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                var work = CreatePrivateWorkDir();
                try
                {
                    var pdf = WriteTemp(work, session.CurrentBytes);
                    var outDir = Path.Combine(work, "out");
                    // ConvertAsync returns the path of the produced file in outDir. The file is
                    // moved to the target, and overwrite: true replaces any existing file at that
                    // path.
                    var produced = await office.ConvertAsync(pdf, libreFormat, outDir, inputFilter);
                    File.Move(produced, target, overwrite: true);
                }
                finally
                {
                    TryDeleteDir(work);
                }
            });
            vm.ReportInfo(Loc.F($"Exportiert: {Path.GetFileName(target)}"));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Export fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            vm.IsLoading = false;
        }
    }

    /// <summary>
    /// The Excel export does not convert the PDF directly. It extracts the text, shapes it into
    /// CSV, and lets the office converter import that CSV and save it as xlsx.
    /// </summary>
    private async void OnExportExcelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null) return;
        var office = new OfficeConversionService();
        if (!office.IsAvailable)
        {
            vm.ReportError(Loc.T("Für die Konvertierung wird LibreOffice benötigt (nicht gefunden)."));
            return;
        }
        var target = await SaveTargetAsync(vm, Loc.T("tabelle"), "xlsx", Loc.T("Excel-Tabelle"));
        if (target is null) return;
        if (!await vm.CommitPendingAsync()) return;

        var session = vm.Session;
        vm.IsLoading = true;
        try
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                var work = CreatePrivateWorkDir();
                try
                {
                    // Zeilen/Spalten aus dem Textfluss erkennen → Tabelle.
                    var text = new PdfTextService().ExtractText(session.CurrentBytes);
                    // TextTableService.ToCsv alone decides the rows and columns of the resulting
                    // table.
                    var csv = TextTableService.ToCsv(text);
                    var csvPath = Path.Combine(work, "tabelle.csv");
                    await File.WriteAllTextAsync(csvPath, csv);
                    var outDir = Path.Combine(work, "out");
                    // Inhalt als CSV öffnen → wird in die Tabellenkalkulation als Tabelle importiert.
                    var produced = await office.ConvertAsync(
                        csvPath,
                        "xlsx",
                        outDir,
                        "Text - txt - csv (StarCalc):44,34,76,1,,0,false,true,true,false");
                    File.Move(produced, target, overwrite: true);
                }
                finally
                {
                    TryDeleteDir(work);
                }
            });
            vm.ReportInfo(Loc.F($"Exportiert: {Path.GetFileName(target)} (Textinhalt als Tabelle)"));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Export fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            vm.IsLoading = false;
        }
    }

    private async void OnExportImagesClick(object? sender, RoutedEventArgs e)
        => await ExportImagesAsync(ImageExportFormat.Png);

    private async void OnExportJpegClick(object? sender, RoutedEventArgs e)
        => await ExportImagesAsync(ImageExportFormat.Jpeg);

    private async System.Threading.Tasks.Task ExportImagesAsync(ImageExportFormat format)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null) return;
        // The license check comes before the folder picker, so an unlicensed user is never asked
        // for a folder.
        if (!vm.EnsureLicensedForOutput()) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Zielordner für die Bilder"),
            AllowMultiple = false
        });
        // An empty list means the picker was cancelled.
        if (folders.Count == 0) return;
        // TryGetLocalPath yields null for a folder without a local file-system path, and the
        // export stops then.
        var dir = folders[0].TryGetLocalPath();
        if (dir is null) return;

        if (!await vm.CommitPendingAsync()) return;

        // A missing document name falls back to "dokument", and the extension is stripped, so
        // "Bericht.pdf" becomes the base name "Bericht".
        var baseName = Path.GetFileNameWithoutExtension(vm.DocumentName ?? "dokument");
        var session = vm.Session;
        vm.IsLoading = true;
        try
        {
            var paths = await System.Threading.Tasks.Task.Run(() =>
                new PdfExportService().ExportPagesAsImages(session.CurrentBytes, dir, baseName, format, 200));
            // The count comes from the paths that ExportPagesAsImages returned.
            vm.ReportInfo(Loc.F($"{paths.Count} Bilder ({(format == ImageExportFormat.Png ? "PNG" : "JPEG")}) exportiert."));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Bild-Export fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            vm.IsLoading = false;
        }
    }

    private async void OnExportTextClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null) return;
        var office = new OfficeConversionService();
        if (!office.IsAvailable)
        {
            vm.ReportError(Loc.T("Für den Text-Export wird LibreOffice benötigt (nicht gefunden)."));
            return;
        }
        // The target is chosen before pending edits are committed, in the same order as the other
        // exports.
        var target = await SaveTargetAsync(vm, "text", "txt", Loc.T("Textdatei"));
        if (target is null) return;
        if (!await vm.CommitPendingAsync()) return;

        var session = vm.Session;
        vm.IsLoading = true;
        try
        {
            await System.Threading.Tasks.Task.Run(async () =>
            {
                var work = CreatePrivateWorkDir();
                try
                {
                    // LibreOffice's text filter drops the text frames of an imported PDF, so the text
                    // is read from the PDF itself.
                    await File.WriteAllTextAsync(target, new PdfTextService().ExtractText(session.CurrentBytes));
                }
                finally
                {
                    TryDeleteDir(work);
                }
            });
            vm.ReportInfo(Loc.F($"Als Text exportiert: {Path.GetFileName(target)}"));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Text-Export fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            vm.IsLoading = false;
        }
    }

    private async void OnImagesToPdfClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Bilder für das PDF wählen"),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Loc.T("Bilder")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif" } }
            }
        });
        // Files without a local path become null and are dropped by OfType<string>. If only such
        // files are picked, nothing happens.
        var paths = files.Select(f => f.TryGetLocalPath())
            .OfType<string>()
            .ToList();
        if (paths.Count == 0) return;

        // In neuem Tab öffnen (nicht den aktuellen überschreiben)
        await OpenInNewTab(async created =>
        {
            // The callback's bool is the result of ShowImportedAsync, or false on an error. Errors
            // are reported on the new tab's view model, not on the current one.
            var work = CreatePrivateWorkDir();
            try
            {
                var target = Path.Combine(work, "bilder.pdf");
                // Building the PDF runs in the pool, and the file is read back before finally
                // removes the work directory.
                await System.Threading.Tasks.Task.Run(() => new PdfExportService().ImagesToPdf(paths, target));
                return await created.ShowImportedAsync(await System.IO.File.ReadAllBytesAsync(target), Loc.T("Bilder") + ".pdf");
            }
            catch (Exception ex)
            {
                created.ReportError(Loc.F($"Konnte nicht geöffnet werden: {ex.Message}"));
                return false;
            }
            finally
            {
                TryDeleteDir(work);
            }
        });
    }

    /// <summary>Fremde Office-Datei → als PDF in einem neuen Tab öffnen (LibreOffice).</summary>
    private async System.Threading.Tasks.Task OpenOfficeFileAsync(string path)
    {
        // No new tab exists yet at this point, so a missing converter is reported on the active
        // tab. If there is no active tab, nothing is shown.
        var office = new OfficeConversionService();
        if (!office.IsAvailable)
        {
            _shell.Active?.ReportError(Loc.T("Für die Konvertierung wird LibreOffice benötigt (nicht gefunden)."));
            return;
        }
        await OpenInNewTab(async fresh =>
        {
            var work = CreatePrivateWorkDir();
            try
            {
                // The file is converted with the default input filter of ConvertAsync into the out
                // folder of the work directory.
                var realized = await office.ConvertAsync(path, "pdf", Path.Combine(work, "out"));
                var bytes = await System.IO.File.ReadAllBytesAsync(realized);
                // The tab title keeps the source name with a pdf extension, for example
                // "Budget.xlsx" becomes "Budget.pdf".
                return await fresh.ShowImportedAsync(bytes, Path.GetFileNameWithoutExtension(path) + ".pdf");
            }
            catch (Exception ex)
            {
                fresh.ReportError(Loc.F($"Konnte nicht geöffnet werden: {ex.Message}"));
                return false;
            }
            finally
            {
                TryDeleteDir(work);
            }
        });
    }

    // ---- Seitenmanipulation über das Kontextmenü der Miniatur ----
    private void OnThumbnailTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Only controls whose DataContext is a PageThumbnail react. Number is one-based, which is
        // why the page index is Number - 1.
        if (sender is not Control { DataContext: PageThumbnail thumb }) return;
        // Klick = Auswahl umschalten …
        thumb.IsSelected = !thumb.IsSelected;
        // … und zur entsprechenden Seite im Dokument scrollen.
        ScrollToPage(thumb.Number - 1);
    }

    /// <summary>
    /// Returns -1 for any sender that is not a thumbnail control, and every caller rejects negative
    /// indices.
    /// </summary>
    private static int ThumbIndex(object? sender)
        => ((sender as Control)?.DataContext is PageThumbnail t) ? t.Number - 1 : -1;

    /// <summary>
    /// A quarter turn to the left is expressed as 270 degrees clockwise.
    /// </summary>
    private async void OnThumbRotateLeft(object? sender, RoutedEventArgs e)
        => await ThumbRotateAsync(sender, 270);

    private async void OnThumbRotateRight(object? sender, RoutedEventArgs e)
        => await ThumbRotateAsync(sender, 90);

    private async System.Threading.Tasks.Task ThumbRotateAsync(object? sender, int degreesClockwise)
    {
        var idx = ThumbIndex(sender);
        if (DataContext is MainViewModel vm && idx >= 0)
            await vm.EditAsync(s => s.RotatePages(new[] { idx }, degreesClockwise));
    }

    private async void OnThumbMoveUp(object? sender, RoutedEventArgs e)
    {
        var idx = ThumbIndex(sender);
        // idx > 0 keeps the first page from moving up.
        if (DataContext is MainViewModel vm && idx > 0)
            await vm.EditAsync(s => s.MovePage(idx, idx - 1));
    }

    private async void OnThumbMoveDown(object? sender, RoutedEventArgs e)
    {
        var idx = ThumbIndex(sender);
        // The upper bound keeps the last page in place. With 5 pages, idx 4 fails 4 < 4.
        if (DataContext is MainViewModel vm && idx >= 0 && idx < vm.Pages.Count - 1)
            await vm.EditAsync(s => s.MovePage(idx, idx + 1));
    }

    private async void OnThumbDelete(object? sender, RoutedEventArgs e)
    {
        var idx = ThumbIndex(sender);
        if (DataContext is MainViewModel vm && idx >= 0)
            await vm.EditAsync(s => s.DeletePages(new[] { idx }));
    }

    // ---- Ansicht: Zoom ----
    private void OnZoomInClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ZoomIn();
    }

    private void OnZoomOutClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.ZoomOut();
    }

    // ---- Ansicht: Seitenanordnung ----
    private void OnViewContinuousClick(object? sender, RoutedEventArgs e)
        => SetViewMode(PageViewMode.Continuous);

    private void OnViewSingleClick(object? sender, RoutedEventArgs e)
        => SetViewMode(PageViewMode.Single);

    private void OnViewDoubleClick(object? sender, RoutedEventArgs e)
        => SetViewMode(PageViewMode.Double);

    private void SetViewMode(PageViewMode mode)
    {
        // Only the view model is changed here. The panel is rebuilt when the view model raises the
        // ViewMode change that OnVmPropertyChanged handles.
        if (DataContext is MainViewModel vm) vm.ViewMode = mode;
    }

    /// <summary>Stellt je nach ViewMode Panel + Quelle der Seitenliste ein.</summary>
    private void ApplyViewMode()
    {
        if (DataContext is not MainViewModel vm) return;
        // The list is looked up by name, and if no such control is found the view stays as it is.
        var pageList = this.FindControl<ItemsControl>("PageList");
        if (pageList is null) return;

        switch (vm.ViewMode)
        {
            case PageViewMode.Single:
                pageList.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel());
                // Single view binds a one-element array holding the current page. If the index is
                // out of range, for example 0 with no pages, the full list is shown instead.
                pageList.ItemsSource = vm.CurrentPageIndex < vm.Pages.Count
                    ? new[] { vm.Pages[vm.CurrentPageIndex] }
                    : (System.Collections.IEnumerable)vm.Pages;
                break;
            case PageViewMode.Double:
                // Two fixed columns place pages in pairs, with pages 1 and 2 in the first row and
                // 3 and 4 in the second.
                pageList.ItemsPanel = new FuncTemplate<Panel?>(() =>
                    new Avalonia.Controls.Primitives.UniformGrid { Columns = 2 });
                pageList.ItemsSource = vm.Pages;
                break;
            default:
                pageList.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel());
                pageList.ItemsSource = vm.Pages;
                break;
        }
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // The panel is rebuilt before the fit is reapplied, so the fit uses the new layout.
        if (e.PropertyName == "ViewMode")
        {
            ApplyViewMode();
            ReapplyFit();
        }
        else if (e.PropertyName == "HasDocument")
        {
            // The fit is deferred to Loaded priority so that it runs after the pending layout work
            // for the new document.
            Dispatcher.UIThread.Post(ReapplyFit, DispatcherPriority.Loaded);
        }
        else if (e.PropertyName is "CurrentPageIndex" or "Pages" && vm.IsSingleView)
        {
            ApplyViewMode();
        }
    }

    // ---- Einstellungen / Lizenz ----

    private async void OnSettingsClick(object? sender, RoutedEventArgs e)
    {
        // Only an explicit false reports a save failure. A dialog closed with null or true shows
        // no message.
        var saved = await new AppSettingsWindow().ShowDialog<bool?>(this);
        if (saved == false)
            _shell.Active?.ReportError(PeDeF.Core.Loc.T("Einstellungen konnten nicht dauerhaft gespeichert werden."));
    }

    /// <summary>
    /// Uses the same message as the settings dialog, but reports it without a dialog result.
    /// </summary>
    private void OnSettingsSaveFailed()
        => _shell.Active?.ReportError(PeDeF.Core.Loc.T("Einstellungen konnten nicht dauerhaft gespeichert werden."));

    private async void OnLicenseClick(object? sender, RoutedEventArgs e)
    {
        // The license window gets this window's view model as its DataContext.
        if (DataContext is MainViewModel vm)
            await new LicenseWindow { DataContext = vm }.ShowDialog(this);
    }
}
