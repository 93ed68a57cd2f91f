/*
 * Event handlers of the main window for comments, image and signature placement, page marks, links
 * and attachments. Almost every handler follows the same path: check that the DataContext is a
 * MainViewModel, and often that a session is open. Then it shows a dialog or picker and hands the
 * result to an async view-model method that returns whether it succeeded. A message goes out
 * through ReportInfo or ReportError only after that result is known. Callbacks from an
 * AnnotationOverlay first check that the overlay's visual root is this window. Context menus are
 * built fresh on each request with the shared Item helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PeDeF.Core;
using PeDeF.ViewModels;
using Avalonia.Interactivity;

namespace PeDeF.Views;

public partial class MainWindow
{
    // ------------------------------------------------- comments

    /// <summary>Deletes all comments of the document after a confirmation.</summary>
    private async void OnDeleteAllCommentsClick(object? sender, RoutedEventArgs e)
    {
        // Without a view model or without any comments, no confirmation dialog is shown at all.
        if (DataContext is not MainViewModel vm || !vm.HasComments)
        {
            return;
        }
        // A dialog closed without a result returns false, so it counts as a refusal.
        bool confirmed = await new ConfirmWindow(
            Loc.T("Alle Kommentare des Dokuments löschen?"), Loc.T("Löschen")).ShowDialog<bool>(this);
        if (!confirmed)
        {
            return;
        }
        // The success message appears only when the view model reports that the deletion went
        // through.
        if (await vm.DeleteAllCommentsAsync())
        {
            vm.ReportInfo(Loc.T("Alle Kommentare gelöscht."));
        }
    }

    // --- comment context menu -----------------------------------------

    private void OnOverlayContextRequested(AnnotationOverlay overlay, CommentItem? comment)
    {
        // Only overlays shown in this window are served, so a menu never opens for an overlay
        // whose root is another window.
        if (!ReferenceEquals(overlay.GetVisualRoot() as Window, this)
            || DataContext is not MainViewModel vm)
        {
            return;
        }
        var menu = new MenuFlyout();
        // A comment under the pointer gets edit, colour and delete entries. Without a comment, a
        // page overlay gets the copy and text-marking entries. Anything else gets an empty menu.
        if (comment is not null)
        {
            menu.Items.Add(Item(Loc.T("Text bearbeiten…"), async () => await EditCommentTextAsync(vm, comment)));
            // The colour submenu is offered only for the user's own comments. Each entry passes
            // null and the hex value from CommentColors to UpdateCommentAsync.
            if (comment.IsOwn)
            {
                var colors = new MenuItem { Header = Loc.T("Farbe") };
                foreach ((string label, string hex) in CommentColors)
                {
                    colors.Items.Add(Item(label, async () => await vm.UpdateCommentAsync(comment, null, hex)));
                }
                menu.Items.Add(colors);
            }
            menu.Items.Add(new Separator());
            // The "Entf" shown here is only label text. The real Delete key is handled in
            // HandleCommentKeyAsync.
            menu.Items.Add(Item(Loc.T("Löschen"), async () => await vm.DeleteCommentsAsync([comment]), Loc.T("Entf")));
        }
        else if (overlay.DataContext is PdfPageViewModel page)
        {
            menu.Items.Add(Item(Loc.T("Kopieren"), async () => await CopySelectedTextAsync(vm), Loc.T("Strg+C")));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(Loc.T("Hervorheben"), async () => await MarkSelectionAsync(vm, page, AnnotationKind.AreaHighlight)));
            menu.Items.Add(Item(Loc.T("Unterstreichen"), async () => await MarkSelectionAsync(vm, page, AnnotationKind.Underline)));
            menu.Items.Add(Item(Loc.T("Durchstreichen"), async () => await MarkSelectionAsync(vm, page, AnnotationKind.Strikethrough)));
        }
        // The true argument opens the menu at the pointer position instead of at the overlay's
        // edge.
        menu.ShowAt(overlay, true);
    }

    private static MenuItem Item(string header, Action action, string? gesture = null)
    {
        // The gesture is only appended to the header text, for example "Kopieren    (Strg+C)". No
        // key binding is created.
        var item = new MenuItem { Header = gesture is null ? header : $"{header}    ({gesture})" };
        item.Click += (_, _) => action();
        return item;
    }

    private async Task CopySelectedTextAsync(MainViewModel vm)
    {
        // Copying is skipped silently when nothing is selected, when no clipboard is available, or
        // when the view model forbids copying content.
        if (vm.SelectedText.Length == 0 || Clipboard is null || !vm.CanCopyContent)
        {
            return;
        }
        await Clipboard.SetTextAsync(vm.SelectedText);
        vm.ReportInfo(Loc.T("Text kopiert."));
    }

    /// <summary>Turns the current text selection into a highlight, underline
    /// or strike-out comment carrying the selected text.</summary>
    internal static async Task MarkSelectionAsync(MainViewModel vm, PdfPageViewModel page, AnnotationKind kind)
    {
        // Without selected rectangles on this page, no comment is created.
        if (page.TextSelection.Count == 0)
        {
            return;
        }
        bool highlight = kind == AnnotationKind.AreaHighlight;
        // Highlights use the highlight colour, while underline and strike-through use the ink
        // colour.
        Color color = highlight ? vm.HighlightColor : vm.InkColor;
        // Each selection rectangle becomes two points, its top-left and bottom-right corner, so a
        // selection over three lines gives six points.
        List<InkPoint> points = page.TextSelection
            .SelectMany(r => new[] { new InkPoint(r.X, r.Y), new InkPoint(r.Right, r.Bottom) })
            .ToList();
        // Line breaks in the selection become spaces, so the stored text is a single line.
        string text = vm.SelectedText.ReplaceLineEndings(" ");
        // The colour is written as #RRGGBB without alpha, so R 255, G 200, B 0 becomes "#FFC800".
        // A highlight passes 0, 0.4 and the text. The line marks pass 1.2, 1 and null.
        var spec = new Annotation(kind, points, $"#{color.R:X2}{color.G:X2}{color.B:X2}",
            highlight ? 0 : 1.2, highlight ? 0.4 : 1, highlight ? text : null, FontSize: 12);
        await vm.AddCommentAsync(page.Index, spec, text);
    }

    /// <summary>
    /// A selected page in the page view takes precedence over the page being viewed.
    /// </summary>
    private static int TargetPage(MainViewModel vm) =>
        vm.SelectedPageIndices.Count > 0 ? vm.SelectedPageIndices[0] : vm.CurrentPageIndex;

    // --- insert image / signature ------------------------------------

    private async void OnInsertImageClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null || vm.Pages.Count == 0)
        {
            return;
        }
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Bild einfügen"),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Bilder"))
            {
                Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"],
            }],
        });
        // Only a picked item with a local file path is used. Any other kind of storage item is
        // ignored.
        if (files.Count > 0 && files[0].Path is { IsFile: true, LocalPath: var path })
        {
            await PlaceImageFileAsync(vm, path, Loc.T("Bild eingefügt – zum Verschieben oder Skalieren anklicken."));
        }
    }

    private async void OnSignatureClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Pages.Count == 0)
        {
            return;
        }
        // A null result means the signature dialog was cancelled.
        byte[]? png = await new SignatureWindow().ShowDialog<byte[]?>(this);
        if (png is null)
        {
            return;
        }
        double aspect;
        // The PNG is decoded only to read its proportions, and the bitmap is disposed right
        // afterwards.
        using (var decoded = SkiaSharp.SKBitmap.Decode(png))
        {
            // An undecodable image or one with zero width stops here, before the division below.
            if (decoded is null || decoded.Width == 0)
            {
                return;
            }
            // For a 600 × 200 signature the aspect is 0.333. The width share is then min(0.3, 0.12
            // / 0.333 = 0.36), which is 0.3. A square image would get 0.12.
            aspect = (double)decoded.Height / decoded.Width;
        }
        // at most 30 % of the page width, near the bottom right
        await PlaceImageAsync(vm, png, aspect, Math.Min(0.3, 0.12 / aspect), 0.55, 0.8,
            Loc.T("Unterschrift eingefügt – zum Verschieben oder Skalieren anklicken."));
    }

    /// <summary>Places an image annotation on the target page and selects it.</summary>
    private static async Task PlaceImageAsync(MainViewModel vm, byte[] image, double aspect,
        double widthShare, double x, double y, string message)
    {
        // The image goes to the first selected page if any page is selected, otherwise to the
        // current page.
        int pageIndex = TargetPage(vm);
        PdfPageViewModel page = vm.Pages[pageIndex];
        // The shares are fractions of the page width and height, so the height is converted
        // through the page proportions. With 0.3 width, aspect 0.5 and a 595 × 842 pt page, the
        // height share is 0.3 × 0.707 × 0.5 ≈ 0.106.
        double heightShare = widthShare * (page.WidthPt / page.HeightPt) * aspect;
        // The clamps keep the box on the page. Math.Max keeps the upper bound at zero or above,
        // because Math.Clamp throws when max is below min, which happens for a share above 1.
        x = Math.Clamp(x, 0, Math.Max(0, 1 - widthShare));
        y = Math.Clamp(y, 0, Math.Max(0, 1 - heightShare));
        var spec = new Annotation(AnnotationKind.Image,
            [new InkPoint(x, y), new InkPoint(x + widthShare, y + heightShare)],
            "#000000", 0, 1, null, FontSize: 12, ImageData: image);
        // If adding fails, the tool, page and selection stay unchanged.
        if (!await vm.AddCommentAsync(pageIndex, spec))
        {
            return;
        }
        // Drawing and hand tools are switched off. The newest comment on the page, which is the
        // image just added, is then selected after jumping to its page.
        vm.ActiveTool = AnnotationTool.None;
        vm.HandTool = false;
        vm.GoToPage(pageIndex);
        vm.SelectComment(page.Comments.LastOrDefault());
        vm.ReportInfo(message);
    }

    /// <summary>Comment and object shortcuts: Delete/Backspace removes the
    /// selected object or comment, Ctrl+C copies and Ctrl+A selects the
    /// page's text, Alt+Shift+M shows the comments panel and Alt+Shift+S
    /// toggles comment visibility. Returns true when the event was handled.</summary>
    private async Task<bool> HandleCommentKeyAsync(MainViewModel vm, KeyEventArgs e,
        bool ctrl, bool shift, bool alt, bool typing)
    {
        // While the user types in a text field, no shortcut here is handled, so the key reaches
        // the field.
        if (typing)
        {
            return false;
        }
        // Delete or Backspace first removes a selected object in object-edit mode, then a selected
        // comment. If neither is selected, the key falls through.
        if (!ctrl && !alt && e.Key is Key.Delete or Key.Back)
        {
            if (vm is not null && vm.ActiveTool == AnnotationTool.EditObject
                && vm.SelectedObject is { } selectedObject)
            {
                await vm.DeleteObjectAsync(selectedObject);
                return true;
            }
            if (vm.SelectedComment is { } selected)
            {
                await vm.DeleteCommentsAsync([selected]);
                return true;
            }
        }
        // Ctrl+C is claimed only when text is selected, so otherwise the event stays free for
        // other handlers.
        if (ctrl && !shift && !alt && e.Key == Key.C && vm.SelectedText.Length > 0)
        {
            await CopySelectedTextAsync(vm);
            return true;
        }
        // Ctrl+A is always reported as handled, even on a page without text.
        if (ctrl && !shift && !alt && e.Key == Key.A)
        {
            vm.SelectAllTextOnCurrentPage();
            return true;
        }
        // Alt+Shift with any key other than M or S falls through to false.
        if (alt && shift && !ctrl)
        {
            switch (e.Key)
            {
                case Key.M:
                    vm.SidePanel = SidePanel.Comments;
                    return true;
                case Key.S:
                    await vm.SetCommentsHiddenAsync(!vm.CommentsHidden);
                    return true;
            }
        }
        return false;
    }

    // --- watermark / page numbers / header & footer (toolbar/Tools) ---

    private async void OnWatermarkClick(object? sender, RoutedEventArgs e) =>
        await EditPageMarksAsync(PageMarkKind.Watermark, Loc.T("Wasserzeichen"),
            (vm, has) => new WatermarkWindow(vm.Pages.Count, has).ShowDialog<PageMarkResult<WatermarkOptions>?>(this),
            PdfPageMarkService.AddWatermark);

    /// <summary>
    /// Each page-mark command passes its kind, a label, a dialog factory and the matching add
    /// function of PdfPageMarkService. The dialog receives the page count and whether marks of that
    /// kind already exist.
    /// </summary>
    private async void OnPageNumbersClick(object? sender, RoutedEventArgs e) =>
        await EditPageMarksAsync(PageMarkKind.PageNumber, Loc.T("Seitenzahlen"),
            (vm, has) => new PageNumberWindow(vm.Pages.Count, has).ShowDialog<PageMarkResult<PageNumberOptions>?>(this),
            PdfPageMarkService.AddPageNumbers);

    private async void OnHeaderFooterClick(object? sender, RoutedEventArgs e) =>
        await EditPageMarksAsync(PageMarkKind.HeaderFooter, Loc.T("Kopf-/Fußzeile"),
            (vm, has) => new HeaderFooterWindow(vm.Pages.Count, has, vm.DocumentName)
                .ShowDialog<PageMarkResult<HeaderFooterOptions>?>(this),
            PdfPageMarkService.AddHeaderFooter);

    /// <summary>Checks whether marks of this kind already exist, asks the
    /// dialog, then removes and/or adds the marks in one edit step.</summary>
    private async Task EditPageMarksAsync<T>(PageMarkKind kind, string label,
        Func<MainViewModel, bool, Task<PageMarkResult<T>?>> ask,
        Func<byte[], T, byte[]> add) where T : class
    {
        if (DataContext is not MainViewModel vm || vm.Session is null)
        {
            return;
        }
        // Existing marks are looked up on a background thread in the bytes as they were before the
        // dialog opens.
        byte[] current = vm.Session.CurrentBytes;
        bool has = await Task.Run(() => PdfPageMarkService.Has(current, kind));
        // A null result means the dialog was cancelled, and nothing is edited.
        PageMarkResult<T>? result = await ask(vm, has);
        if (result is null)
        {
            return;
        }
        // Inside the single edit step, the current bytes are read again, the old marks are
        // optionally removed, the new ones are added if options were given, and the content is
        // replaced once. With RemoveExisting set and no options, the marks are only removed.
        if (await vm.EditAsync(session =>
            {
                byte[] content = session.CurrentBytes;
                if (result.RemoveExisting)
                {
                    content = PdfPageMarkService.Remove(content, kind);
                }
                if (result.Options is T options)
                {
                    content = add(content, options);
                }
                session.ReplaceContent(content);
            }, label + "…"))
        {
            // The message depends only on whether options were given: none means "removed",
            // otherwise "inserted".
            vm.ReportInfo(result.Options is null
                ? Loc.F($"{label} entfernt.") : Loc.F($"{label} eingefügt."));
        }
    }

    // ------------------------------------------------- links (tools)

    private static string LinkPrompt => Loc.T("Ziel: Web-Adresse oder page:3 (Sprung auf Seite 3):");

    private async void OnLinkDrawn(AnnotationData link, AnnotationOverlay overlay)
    {
        if (!ReferenceEquals(overlay.GetVisualRoot() as Window, this))
        {
            return;
        }
        string? target = await new TextPromptWindow(Loc.T("Verweis"), LinkPrompt, "",
            Loc.T("Verknüpfen"), Loc.T("https://example.com oder page:3")).ShowDialog<string?>(this);
        // The drawn rectangle is removed before any check, so a cancelled or blank prompt leaves
        // nothing behind.
        overlay.Annotations?.Remove(link); // markup only, the stored link replaces it
        if (string.IsNullOrWhiteSpace(target)
            || DataContext is not MainViewModel vm
            || overlay.DataContext is not PdfPageViewModel page)
        {
            return;
        }
        // The first and last points span the box. Normalize makes width and height positive
        // whichever direction the user dragged.
        Rect box = new Rect(link.Points[0], link.Points[^1]).Normalize();
        if (await vm.AddLinkAsync(page.Index, new LinkRect(box.X, box.Y, box.Width, box.Height, target.Trim())))
        {
            vm.ReportInfo(Loc.T("Verweis angelegt."));
        }
    }

    private void OnLinkClicked(AnnotationOverlay overlay, LinkInfo link)
    {
        if (!ReferenceEquals(overlay.GetVisualRoot() as Window, this)
            || DataContext is not MainViewModel vm)
        {
            return;
        }
        var menu = new MenuFlyout();
        // With the link tool active, a menu offers retargeting or removal. Otherwise a page link
        // jumps at once without a menu, an address gets a menu, and anything else does nothing.
        if (vm.ActiveTool == AnnotationTool.Link)
        {
            // editing mode: retarget, or delete outright
            menu.Items.Add(Item(Loc.T("Ziel ändern…"), async () =>
            {
                string? target = await new TextPromptWindow(Loc.T("Verweis"), LinkPrompt, link.Target,
                    Loc.T("Übernehmen"), null).ShowDialog<string?>(this);
                // A blank answer or the unchanged target is ignored. The comparison uses the
                // trimmed text.
                if (!string.IsNullOrWhiteSpace(target) && target.Trim() != link.Target)
                {
                    await vm.SetLinkTargetAsync(link, target.Trim());
                }
            }));
            menu.Items.Add(Item(Loc.T("Verweis entfernen"), async () => await vm.RemoveLinkAsync(link)));
        }
        else if (link.TargetPage is int jump)
        {
            vm.GoToPage(jump);
            return;
        }
        else if (link.Target.Length > 0)
        {
            menu.Items.Add(new MenuItem { Header = link.Target, IsEnabled = false });
            menu.Items.Add(Item(Loc.T("Adresse kopieren"), async () =>
            {
                if (Clipboard is not null)
                {
                    await Clipboard.SetTextAsync(link.Target);
                }
            }));
            // The browser entry is offered only for absolute http, https and mailto URIs. Other
            // targets can only be copied.
            if (Uri.TryCreate(link.Target, UriKind.Absolute, out Uri? uri)
                && uri.Scheme is "http" or "https" or "mailto")
            {
                menu.Items.Add(Item(Loc.T("Im Standardbrowser öffnen"), () => OpenExternally(uri.AbsoluteUri)));
            }
        }
        else
        {
            return; // unknown internal destination
        }
        menu.ShowAt(overlay, true);
    }

    /// <summary>Opens a web address or a file with the system's default
    /// application; failures are reported instead of thrown.</summary>
    private void OpenExternally(string target)
    {
        try
        {
            // With UseShellExecute, the operating system picks the default handler for the address
            // or file extension.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            (DataContext as MainViewModel)?.ReportError(Loc.F($"Konnte nicht geöffnet werden: {ex.Message}"));
        }
    }

    // ------------------------------------------------- attachments

    private async void OnAttachFileClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.Session is null)
        {
            return;
        }
        IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Datei anhängen"),
            AllowMultiple = true,
        });
        // Picked files without a local path are skipped quietly.
        foreach (string path in files.Select(f => f.TryGetLocalPath()).OfType<string>())
        {
            byte[] content;
            try
            {
                // The first unreadable file reports an error and ends the loop. Files attached
                // before it stay attached.
                content = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                vm.ReportError(Loc.F($"Datei nicht lesbar: {ex.Message}"));
                return;
            }
            // A failed attachment ends the loop as well, without a message from this method.
            if (!await vm.AddAttachmentAsync(Path.GetFileName(path), content))
            {
                return;
            }
        }
        // The panel switch and hint depend on the number of files picked, not on how many were
        // attached.
        if (files.Count > 0)
        {
            vm.SidePanel = SidePanel.Attachments;
            vm.ReportInfo(Loc.T("Angehängt – jetzt Speichern."));
        }
    }

    /// <summary>
    /// Works for the row buttons because they inherit the row's AttachmentInfo as their
    /// DataContext. Any other sender gives null.
    /// </summary>
    private static AttachmentInfo? AttachmentOf(object? sender) =>
        (sender as Control)?.DataContext as AttachmentInfo;

    private async void OnAttachmentSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || AttachmentOf(sender) is not { } attachment)
        {
            return;
        }
        IStorageFile? file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Anhang speichern"),
            SuggestedFileName = attachment.Name,
        });
        // A cancelled picker or a target without a local path ends here without a message.
        if (file?.TryGetLocalPath() is not { } target)
        {
            return;
        }
        try
        {
            // If extraction yields null, an empty file is written.
            await File.WriteAllBytesAsync(target, vm.ExtractAttachment(attachment) ?? []);
            vm.ReportInfo(Loc.F($"Anhang gespeichert: {Path.GetFileName(target)}"));
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Anhang konnte nicht gespeichert werden: {ex.Message}"));
        }
    }

    /// <summary>Attachments are opened with the default application from a
    /// private work folder, but only with a plain file name (no invalid
    /// characters, no ':') and an extension on this allow-list.</summary>
    private static readonly HashSet<string> SafeOpenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff",
        ".mp3", ".wav", ".m4a", ".mp4", ".mov", ".doc", ".docx", ".xls", ".xlsx", ".csv", ".zip",
    };

    private void OnAttachmentOpenClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || AttachmentOf(sender) is not { } attachment)
        {
            return;
        }
        // Surrounding spaces and trailing dots or spaces are stripped, so "report.pdf. " becomes
        // "report.pdf" before the checks.
        string name = attachment.Name.Trim().TrimEnd('.', ' ');
        // Names with invalid file-name characters or a colon are refused, and so are names whose
        // extension is not in the list. The list ignores case, so "A.PDF" passes and "a.exe" does
        // not.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(':')
            || !SafeOpenExtensions.Contains(Path.GetExtension(name)))
        {
            vm.ReportError(Loc.T(
                "Diese Dateiart wird aus Sicherheitsgründen nicht direkt geöffnet – bitte speichern und selbst prüfen."));
            return;
        }
        try
        {
            // The attachment is written under the folder that CreatePrivateWorkDir returns, then
            // handed to the default application.
            string file = Path.Combine(CreatePrivateWorkDir(), name);
            File.WriteAllBytes(file, vm.ExtractAttachment(attachment) ?? []);
            OpenExternally(file);
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Anhang konnte nicht geöffnet werden: {ex.Message}"));
        }
    }

    private async void OnAttachmentDescribeClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || AttachmentOf(sender) is not { } attachment)
        {
            return;
        }
        string? description = await new TextPromptWindow(
            Loc.T("Anhang beschreiben"),
            Loc.F($"Beschreibung für „{attachment.Name}“:"),
            attachment.Description, Loc.T("Übernehmen")).ShowDialog<string?>(this);
        // Null means cancelled. The untrimmed input is compared with the old description, and the
        // trimmed value is stored.
        if (description is not null && description != attachment.Description)
        {
            await vm.DescribeAttachmentAsync(attachment, description.Trim());
        }
    }

    private async void OnAttachmentDeleteClick(object? sender, RoutedEventArgs e)
    {
        // The removal message appears only when the view model confirms the deletion.
        if (DataContext is MainViewModel vm && AttachmentOf(sender) is { } attachment
            && await vm.DeleteAttachmentAsync(attachment))
        {
            vm.ReportInfo(Loc.F($"Anhang „{attachment.Name}“ entfernt."));
        }
    }
}
