/*
 * Handles the main window's tool launcher, theme switch, page navigation, bookmarks, search bar,
 * stamp menu and comment list, plus helpers for page selection, save targets and temporary work
 * folders. Nearly every handler reads the MainViewModel from DataContext, does nothing when there
 * is none, and passes the real work to it. OnDataContextChanged hands the model ScrollToPage so
 * the model can move the viewer. OnViewerScrollChanged reports the page at the top of the viewport
 * back to the model, so these two keep each other in step.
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
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using PeDeF.Core;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the tool picker, which is told whether a document is open, then runs the picked tool
    /// by calling the matching ribbon handler with a fresh RoutedEventArgs. An id with no case in
    /// the switch does nothing.
    /// </summary>
    private async void OnAllToolsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // A null result means the picker was closed without choosing a tool.
        var id = await new AllToolsWindow(vm.HasDocument).ShowDialog<string?>(this);
        if (id is null) return;

        var args = new RoutedEventArgs();
        // These two tools create a document instead of editing one, so they run before the
        // open-document check.
        if (id == "imagestopdf") { OnImagesToPdfClick(this, args); return; }
        if (id == "openoffice") { OnOpenOfficeClick(this, args); return; }

        // Every other tool acts on an open document; without one the user is asked to open a PDF
        // first, and cancelling that aborts the tool, as does a file shown in another window.
        if (!vm.HasDocument && await PickOpenPdfAsync() != this) return;
        // The tools below act on the tab now shown, which is the picked file's.
        vm = (MainViewModel)DataContext!;

        switch (id)
        {
            case "rotate": OnRotateRightClick(this, args); break;
            case "delete": OnDeletePagesClick(this, args); break;
            case "extract": OnExtractPagesClick(this, args); break;
            case "insertblank": OnInsertBlankClick(this, args); break;
            case "insertpdf": OnInsertFromPdfClick(this, args); break;
            // Crop, link, text edit and redact only arm a tool and show a hint; the edit itself
            // happens later through the page interaction.
            case "crop":
                vm.ActiveTool = AnnotationTool.Crop;
                vm.ReportInfo(Loc.T("Zuschneide-Bereich markieren, dann „Zuschneiden anwenden“."));
                break;
            // Opens and expands the Page ribbon tab, because page size is chosen there rather than
            // in a dialog.
            case "resize":
                vm.RibbonTab = RibbonTab.Page;
                vm.RibbonCollapsed = false;
                vm.ReportInfo(Loc.T("Format unter „Seitengröße“ wählen."));
                break;
            case "merge": OnMergeClick(this, args); break;
            case "split": OnSplitClick(this, args); break;
            case "annotate":
                vm.RibbonTab = RibbonTab.Comment;
                vm.RibbonCollapsed = false;
                vm.ActiveTool = AnnotationTool.Pen;
                break;
            case "image": OnInsertImageClick(this, args); break;
            case "signature": OnSignatureClick(this, args); break;
            case "form": OnFillFormClick(this, args); break;
            case "watermark": OnWatermarkClick(this, args); break;
            case "pagenumbers": OnPageNumbersClick(this, args); break;
            case "headerfooter": OnHeaderFooterClick(this, args); break;
            case "stamp":
                vm.RibbonTab = RibbonTab.Comment;
                vm.RibbonCollapsed = false;
                vm.ReportInfo(Loc.T("Stempel im Reiter „Kommentar“ wählen."));
                break;
            case "attach": OnAttachFileClick(this, args); break;
            case "link":
                vm.ActiveTool = AnnotationTool.Link;
                vm.ReportInfo(Loc.T("Bereich aufziehen und das Ziel eingeben."));
                break;
            case "textedit":
                vm.ActiveTool = AnnotationTool.TextEdit;
                vm.ReportInfo(Loc.T("Auf eine Textzeile klicken, um sie zu bearbeiten."));
                break;
            case "word": OnExportWordClick(this, args); break;
            case "excel": OnExportExcelClick(this, args); break;
            case "ppt": OnExportPptClick(this, args); break;
            case "images": OnExportImagesClick(this, args); break;
            case "text": OnExportTextClick(this, args); break;
            case "html": OnExportHtmlClick(this, args); break;
            case "compress": OnCompressClick(this, args); break;
            case "ocr": OnOcrClick(this, args); break;
            case "encrypt": OnEncryptClick(this, args); break;
            case "removepassword": OnRemovePasswordClick(this, args); break;
            case "redact":
                vm.ActiveTool = AnnotationTool.Redact;
                vm.ReportInfo(Loc.T("Zu schwärzenden Bereich markieren, dann „Schwärzen anwenden“."));
                break;
            case "certsign": OnCertSignClick(this, args); break;
            case "print": OnPrintClick(this, args); break;
            case "readaloud": OnReadAloudClick(this, args); break;
            case "search": OnToggleSearchClick(this, args); break;
            case "info": OnInfoClick(this, args); break;
        }
    }

    /// <summary>
    /// Flips to whichever theme is not currently shown, judged by the active variant rather than
    /// the stored setting. The choice is saved before it is applied, so it is kept even if applying
    /// fails.
    /// </summary>
    private void OnToggleThemeClick(object? sender, RoutedEventArgs e)
    {
        if (Application.Current is not { } app) return;
        var state = AppState.Current;
        state.Settings.Theme = app.ActualThemeVariant == ThemeVariant.Dark ? "Light" : "Dark";
        state.SaveSettings();
        App.ApplyTheme(state.Settings.Theme);
    }

    /// <summary>
    /// The handler is removed before it is added so that setting the same view model again does not
    /// subscribe it twice.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainViewModel vm)
        {
            // The view model calls this delegate to ask the view to scroll to a page index.
            vm.ScrollToPageRequested = ScrollToPage;
            vm.PropertyChanged -= OnVmPropertyChanged;
            vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    /// <summary>
    /// Scrolls the viewer so a page's top sits 12 px below the viewport's top edge. For example, a
    /// page container at Y=812 gives offset 800, and the first page at Y=5 gives 0 because of the
    /// Math.Max clamp. The horizontal offset is kept as it is.
    /// </summary>
    private void ScrollToPage(int index)
    {
        if (this.FindControl<ItemsControl>("PageList") is not { } list) return;
        if (this.FindControl<ScrollViewer>("ViewerScroll") is not { } scroll) return;
        // Single view holds only the current page, which is shown from its top.
        if (DataContext is MainViewModel { IsSingleView: true })
        {
            scroll.Offset = new Vector(scroll.Offset.X, 0);
            return;
        }
        // When no container exists for that index, the request is dropped and the viewer does not
        // move.
        if (list.ContainerFromIndex(index) is not { } container) return;
        if (container.TranslatePoint(new Point(0, 0), list) is { } point)
            scroll.Offset = new Vector(scroll.Offset.X, Math.Max(0, point.Y - 12));
    }

    private void OnFirstPageClick(object? sender, RoutedEventArgs e) => (DataContext as MainViewModel)?.GoFirstPage();

    private void OnPrevPageClick(object? sender, RoutedEventArgs e) => (DataContext as MainViewModel)?.GoPreviousPage();

    private void OnNextPageClick(object? sender, RoutedEventArgs e) => (DataContext as MainViewModel)?.GoNextPage();

    private void OnLastPageClick(object? sender, RoutedEventArgs e) => (DataContext as MainViewModel)?.GoLastPage();

    /// <summary>
    /// Works out which page the user has scrolled to in continuous view and reports it to the
    /// model. Single view is skipped because it shows only the current page.
    /// </summary>
    private void OnViewerScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Pages.Count == 0) return;
        if (vm.IsSingleView) return;
        if (this.FindControl<ItemsControl>("PageList") is not { } list) return;
        if (this.FindControl<ScrollViewer>("ViewerScroll") is not { } scroll) return;

        // Among pages whose top is above the viewport top or at most 40 px below it, the one whose
        // top is closest to the viewport top wins. Example: with top=1000, a page at 980 (distance
        // 20) beats a page at 1030 (distance 30). With pages at 200 and 1035, the page at 1035
        // wins.
        var top = scroll.Offset.Y;
        var best = 0;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < vm.Pages.Count; i++)
        {
            // Pages without a container, or whose position cannot be mapped into the list, are
            // skipped.
            if (list.ContainerFromIndex(i) is not { } container) continue;
            if (container.TranslatePoint(new Point(0, 0), list) is not { } point) continue;
            var distance = Math.Abs(point.Y - top);
            if (point.Y - top <= 40 && distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        // If no page qualifies, best stays 0 and the first page is reported.
        vm.SetCurrentPageFromScroll(best);
    }

    /// <summary>
    /// Outline entries without a target page are ignored.
    /// </summary>
    private void OnOutlineClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is OutlineEntry { HasTarget: true } entry
            && DataContext is MainViewModel vm)
            vm.GoToPage(entry.PageIndex);
    }

    private async void OnAddBookmarkClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null) return;
        // The page index is read before the dialog opens, so the bookmark points at the page that
        // was current at the moment of the click.
        var page = vm.CurrentPageIndex;
        var title = await new TextPromptWindow(Loc.T("Lesezeichen"), Loc.F($"Titel für Seite {page + 1}:"), "", Loc.T("Hinzufügen"),
            Loc.T("z. B. Kapitel 1")).ShowDialog<string?>(this);
        // Cancelling, or entering an empty or whitespace-only title, adds nothing.
        if (string.IsNullOrWhiteSpace(title)) return;
        // The info message is shown only when the edit succeeds. It tells the user to save.
        if (await vm.EditBookmarkAsync(s => s.AddBookmark(page, title)))
            vm.ReportInfo(Loc.T("Lesezeichen hinzugefügt – jetzt Speichern."));
    }

    private async void OnRenameBookmarkClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not OutlineEntry entry || DataContext is not MainViewModel vm) return;
        // A negative index means the entry is no longer in the model's outline, so nothing is
        // renamed.
        var index = vm.IndexOfOutline(entry);
        if (index < 0) return;
        var title = await new TextPromptWindow(Loc.T("Umbenennen"), Loc.T("Neuer Titel:"), entry.Title, Loc.T("Umbenennen"), null)
            .ShowDialog<string?>(this);
        if (string.IsNullOrWhiteSpace(title)) return;
        if (await vm.EditBookmarkAsync(s => s.RenameBookmark(index, title)))
            vm.ReportInfo(Loc.T("Lesezeichen umbenannt – jetzt Speichern."));
    }

    private async void OnDeleteBookmarkClick(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is not OutlineEntry entry || DataContext is not MainViewModel vm) return;
        // The deletion runs without a confirmation step.
        var index = vm.IndexOfOutline(entry);
        if (index < 0) return;
        if (await vm.EditBookmarkAsync(s => s.DeleteBookmark(index)))
            vm.ReportInfo(Loc.T("Lesezeichen gelöscht – jetzt Speichern."));
    }

    private void OnToggleSearchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Showing the bar focuses the search box. Hiding it clears the search results, the same as
        // the close button does.
        vm.SearchVisible = !vm.SearchVisible;
        if (vm.SearchVisible)
        {
            this.FindControl<TextBox>("SearchBox")?.Focus();
            return;
        }
        vm.ClearSearch();
    }

    private async void OnSearchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) await vm.RunSearchAsync();
    }

    private async void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Enter runs the search, and Escape closes the bar and clears results. Handled is set
        // before the await so the key stops at the search box.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await vm.RunSearchAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            vm.SearchVisible = false;
            vm.ClearSearch();
        }
    }

    private void OnNextMatchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.NextMatch();
    }

    private void OnPrevMatchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.PreviousMatch();
    }

    private void OnCloseSearchClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        vm.SearchVisible = false;
        vm.ClearSearch();
    }

    /// <summary>
    /// Returns the selected page indices. If nothing is selected, it shows an error and returns
    /// null, and callers treat null as a reason to stop.
    /// </summary>
    private static IReadOnlyList<int>? SelectedPages(MainViewModel vm)
    {
        var selection = vm.SelectedPageIndices;
        if (selection.Count == 0)
        {
            vm.ReportError(Loc.T("Bitte zuerst Seiten in der Leiste auswählen."));
            return null;
        }
        return selection;
    }

    /// <summary>
    /// Asks where to save an output file and returns its local path, or null. The licence check
    /// comes first, so no picker appears without a licence.
    /// </summary>
    private async Task<string?> SaveTargetAsync(MainViewModel vm, string suffix, string extension = "pdf", string typeName = "PDF")
    {
        if (!vm.EnsureLicensedForOutput()) return null;
        // The suggested name is the document name without its extension, a dash and the suffix.
        // For example, "bericht.pdf" with suffix "seiten" gives "bericht-seiten". Without a
        // document name, "dokument" is used.
        var baseName = Path.GetFileNameWithoutExtension(vm.DocumentName ?? "dokument");
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Speichern unter"),
            SuggestedFileName = baseName + "-" + suffix,
            DefaultExtension = extension,
            FileTypeChoices = [new FilePickerFileType(typeName) { Patterns = ["*." + extension] }]
        });
        // Null is returned when the picker is cancelled or when the chosen file has no local path.
        return file?.TryGetLocalPath();
    }

    private static string CreatePrivateWorkDir()
    {
        // Each call creates a new folder with a random name under the system temp path.
        var dir = Path.Combine(Path.GetTempPath(), "pedef-work-" + Guid.NewGuid().ToString("N"));
        // On non-Windows systems the folder is created with read, write and execute rights for its
        // owner only. On Windows the default permissions apply.
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(dir);
        else
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    private static string WriteTemp(string dir, byte[] bytes)
    {
        // The random file name means repeated writes into the same folder do not overwrite each
        // other.
        var path = Path.Combine(dir, "pedef-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static void TryDeleteDir(string dir)
    {
        // Deletes the folder and everything in it. Any failure is ignored, so files may be left
        // behind.
        try { Directory.Delete(dir, true); }
        catch { }
    }

    private void OnPointerModeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        vm.ActiveTool = AnnotationTool.None;
        // Clears the active tool. The hand tool is on only when the button's Tag is "hand"; any
        // other button switches to the plain pointer.
        vm.HandTool = (sender as Control)?.Tag as string == "hand";
    }

    private async void OnColorClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is not Button { Tag: string hex }) return;
        // The picked colour goes to the first matching target: the user's own selected comment,
        // then the highlight colour when the highlight tool is active, otherwise the ink colour.
        if (vm.SelectedComment is { IsOwn: true } own)
            await vm.UpdateCommentAsync(own, null, hex);
        else if (vm.IsHighlightTool)
            vm.HighlightColor = Color.Parse(hex);
        else
            vm.InkColor = Color.Parse(hex);
    }

    /// <summary>
    /// Builds the stamp menu each time it opens, so stamps added in the manager appear straight
    /// away. The order is presets, today's date, then stored text and image stamps, then the custom
    /// and manage entries.
    /// </summary>
    private void OnStampMenuClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.HasDocument || sender is not Control anchor) return;
        var store = StampStore.Default();
        var menu = new MenuFlyout();
        foreach (var (text, hex) in PresetStamps)
            menu.Items.Add(Item(text, () => ArmStamp(vm, text, hex)));
        menu.Items.Add(Item(Loc.T("Heutiges Datum"), () =>
            ArmStamp(vm, System.DateTime.Now.ToString("dd.MM.yyyy"), "#1D4ED8")));

        var textStamps = store.TextStamps();
        var imagePaths = store.ImageStamps();
        // The separator is added only when there are stored stamps to place after it.
        if (textStamps.Count + imagePaths.Count > 0) menu.Items.Add(new Separator());
        foreach (var stamp in textStamps)
            menu.Items.Add(Item(StampLabel(stamp), () => ArmStamp(vm, stamp.Compose(System.DateTime.Now), stamp.ColorHex)));
        for (var i = 0; i < imagePaths.Count; i++)
        {
            // The path is copied into a local first so that each menu action keeps its own image
            // file.
            var path = imagePaths[i];
            menu.Items.Add(Item(Loc.F($"Bildstempel {i + 1}"), async () =>
                await PlaceImageFileAsync(vm, path, Loc.T("Stempel eingefügt – zum Verschieben oder Skalieren anklicken."))));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("Eigener Stempel…"), async () => await CustomStampAsync(vm)));
        menu.Items.Add(Item(Loc.T("Stempel verwalten…"), async () => await new StampManagerWindow().ShowDialog(this)));
        menu.ShowAt(anchor);
    }

    private async System.Threading.Tasks.Task CustomStampAsync(MainViewModel vm)
    {
        var text = await new TextPromptWindow(Loc.T("Eigener Stempel"), Loc.T("Text des Stempels:"), null, Loc.T("Übernehmen"),
            Loc.T("z. B. BEZAHLT")).ShowDialog<string?>(this);
        // A cancelled or blank entry places nothing. The stamp text is trimmed.
        if (!string.IsNullOrWhiteSpace(text)) ArmStamp(vm, text.Trim(), "#1D4ED8");
    }

    /// <summary>Ein Bild (Stempel) wie eine Vorlage einsetzen.</summary>
    private static async Task PlaceImageFileAsync(MainViewModel vm, string path, string message)
    {
        // Decodes the image file with SkiaSharp, takes its aspect ratio as height over width (a
        // 400×200 image gives 0.5) and re-encodes it as PNG before placing it. Files that cannot
        // be decoded, have zero width or throw while loading are reported as unreadable and
        // nothing is placed.
        double aspect;
        byte[] bytes;
        try
        {
            using var bitmap = SkiaSharp.SKBitmap.Decode(path);
            if (bitmap is null || bitmap.Width == 0) { vm.ReportError(Loc.T("Bild nicht lesbar.")); return; }
            aspect = (double)bitmap.Height / bitmap.Width;     // Höhe pro Breite
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100)!;
            bytes = data.ToArray();
        }
        catch (System.Exception ex) { vm.ReportError(Loc.F($"Bild nicht lesbar: {ex.Message}")); return; }
        await PlaceImageAsync(vm, bytes, aspect, 0.3, 0.1, 0.1, message);
    }

    /// <summary>Wie ein gespeicherter Stempel in Listen heißt: seine Zeilen, dazu „Datum“/„Uhrzeit“.</summary>
    internal static string StampLabel(TextStamp stamp) => stamp.Label(Loc.T("Datum"), Loc.T("Uhrzeit"));

    /// <summary>
    /// Stores the stamp text and colour as pending and arms the stamp tool. The stamp is placed on
    /// the next click on a page.
    /// </summary>
    private static void ArmStamp(MainViewModel vm, string text, string colorHex)
    {
        vm.PendingStamp = (text, colorHex);
        vm.ActiveTool = AnnotationTool.Stamp;
        vm.ReportInfo(Loc.F($"Stempel „{text}“: auf die gewünschte Stelle klicken."));
    }

    private async void OnToggleCommentsHiddenClick(object? sender, RoutedEventArgs e)
    {
        // Switches between hiding and showing comments, based on the model's current state.
        if (DataContext is MainViewModel vm) await vm.SetCommentsHiddenAsync(!vm.CommentsHidden);
    }

    private void OnManageCommentsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.SidePanel = SidePanel.Comments;
    }

    private async void OnFlattenClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.HasDocument) return;
        // With pages selected, only those pages are flattened. Otherwise null is passed, which is
        // worded to the user as the whole document.
        var selection = vm.SelectedPageIndices;
        var scope = selection.Count > 0 ? Loc.F($"auf {selection.Count} ausgewählten Seite(n)") : Loc.T("im ganzen Dokument");
        var confirm = new ConfirmWindow(
            Loc.F($"Kommentare und Formularfelder {scope} abflachen?\nSie werden fester Bestandteil der Seite und sind danach nicht mehr bearbeitbar."),
            Loc.T("Abflachen"));
        // Nothing changes unless the user confirms. Form fields are always included along with
        // comments.
        if (!await confirm.ShowDialog<bool>(this)) return;
        if (await vm.FlattenAsync(selection.Count > 0 ? selection : null, includeFormFields: true))
            vm.ReportInfo(Loc.T("Abgeflacht – Kommentare und Formularfelder sind jetzt Seiteninhalt."));
    }

    /// <summary>Der Kommentar, zu dem die angeklickte Zeile in der Liste gehört.</summary>
    private static CommentItem? CommentOf(object? sender) =>
        (sender as Control)?.DataContext as CommentItem;

    private void OnCommentRowTapped(object? sender, TappedEventArgs e)
    {
        // Moves to the comment's page before selecting the comment.
        if (DataContext is not MainViewModel vm || CommentOf(sender) is not { } item) return;
        vm.GoToPage(item.Info.PageIndex);
        vm.SelectComment(item);
    }

    private async void OnCommentEditClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || CommentOf(sender) is not { } item) return;
        await EditCommentTextAsync(vm, item);
    }

    private async System.Threading.Tasks.Task EditCommentTextAsync(MainViewModel vm, CommentItem item)
    {
        // A cancelled dialog or unchanged text skips the update. An empty string is still applied.
        // The null colour argument leaves the colour as it is.
        var value = await new TextPromptWindow(Loc.T("Kommentar bearbeiten"), "Text:", item.Info.Contents, Loc.T("Übernehmen")).ShowDialog<string?>(this);
        if (value is not null && value != item.Info.Contents)
            await vm.UpdateCommentAsync(item, value, null);
    }

    private async void OnCommentDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || CommentOf(sender) is not { } item) return;
        // Deletes the single comment without asking for confirmation.
        await vm.DeleteCommentsAsync(new[] { item });
    }

    private async void OnDeleteCheckedCommentsClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Collects the ticked comments into a list first, so the count is fixed before deletion
        // changes the collection.
        var items = vm.Comments.Where(c => c.IsChecked).ToList();
        if (items.Count == 0) { vm.ReportError(Loc.T("Keine Kommentare angehakt.")); return; }
        // The count message is shown only when the deletion reports success.
        if (await vm.DeleteCommentsAsync(items))
            vm.ReportInfo(Loc.F($"{items.Count} Kommentar(e) gelöscht."));
    }
}
