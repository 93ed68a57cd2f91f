/*
 * Turns key presses in the main window into calls on the existing click handlers, the
 * MainViewModel and the tab shell, and opens Office files for conversion through a file picker.
 * OnKeyDown tests modifier groups in a fixed order. The Ctrl shortcuts for new, open and tab
 * cycling work without a document. Every other shortcut needs vm.HasDocument and is checked in
 * this order: function keys and Escape, comment keys through HandleCommentKeyAsync, Alt, Ctrl+Alt,
 * Ctrl+Shift, Ctrl, then plain navigation. Click handlers are reused by passing the window as
 * sender and one shared RoutedEventArgs.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    // ---------- Tastaturkürzel ----------
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A press already marked handled is not turned into a shortcut, and without a
        // MainViewModel as DataContext there is nothing to act on.
        if (e.Handled || DataContext is not MainViewModel vm) return;

        // Meta counts as Control, so Command-based shortcuts behave like their Ctrl equivalents.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // inTextBox keeps undo, redo and arrow keys for text editing when the key comes from a
        // TextBox such as the search box.
        bool inTextBox = e.Source is TextBox;
        var args = new RoutedEventArgs();

        // This block runs before the HasDocument check, so these shortcuts also work with no file
        // open. Ctrl+Shift+N and Ctrl+Shift+O match no case and fall through to the later groups.
        if (ctrl && !alt)
        {
            switch (e.Key)
            {
                case Key.N when !shift:
                    e.Handled = true;
                    OnNewBlankClick(this, args);
                    return;
                case Key.O when !shift:
                    e.Handled = true;
                    OnOpenClick(this, args);
                    return;
                case Key.Tab:
                    e.Handled = true;
                    // Ctrl+Tab passes 1 to move forward and Ctrl+Shift+Tab passes -1 to move back.
                    _shell.Cycle(shift ? -1 : 1);
                    return;
            }
        }

        // Every shortcut below needs an open document; without one the press stays unhandled.
        if (!vm.HasDocument) return;

        if (e.Key == Key.F1)
        {
            e.Handled = true;
            OnUserGuideClick(this, args);
            return;
        }
        if (e.Key == Key.F11)
        {
            e.Handled = true;
            ToggleFullscreen();
            return;
        }
        if (e.Key == Key.F5)
        {
            e.Handled = true;
            OnSlideShowClick(this, args);
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Escape is always consumed, even when it ends up doing nothing. It undoes only the
            // first state that applies: speech, auto-scroll, fullscreen, the active tool, then the
            // search panel.
            e.Handled = true;
            // Stopping read-aloud or auto-scroll uses up the press, so a second Escape is needed
            // to leave fullscreen.
            if (OperatingSystem.IsWindows() && _speech is { IsSpeaking: true })
            {
                _speech.Stop();
                return;
            }
            // StopAutoScroll returns true only when it actually stopped scrolling, and that case
            // ends the press here.
            if (StopAutoScroll()) return;
            if (WindowState == WindowState.FullScreen)
                WindowState = WindowState.Normal;
            else if (vm.ActiveTool != AnnotationTool.None)
                vm.ActiveTool = AnnotationTool.None;
            else if (vm.SearchVisible)
                OnCloseSearchClick(this, args);
            return;
        }

        // Comment-related keys are checked before the Alt and Ctrl groups, so any key this claims
        // never reaches the mappings below.
        if (await HandleCommentKeyAsync(vm, e, ctrl, shift, alt, inTextBox))
        {
            e.Handled = true;
            return;
        }

        // Alt alone picks an annotation tool, opens the Files flyout or steps through view
        // history. The group returns even when nothing matched.
        if (alt && !ctrl && !shift)
        {
            AnnotationTool? tool = e.Key switch
            {
                Key.H => AnnotationTool.Highlight,
                Key.B => AnnotationTool.TextBox,
                Key.N => AnnotationTool.Note,
                Key.U => AnnotationTool.Underline,
                Key.S => AnnotationTool.Strikethrough,
                Key.A => AnnotationTool.AreaHighlight,
                Key.L => AnnotationTool.Line,
                Key.R => AnnotationTool.Rectangle,
                Key.O => AnnotationTool.Ellipse,
                Key.I => AnnotationTool.Pen,
                Key.T => AnnotationTool.Text,
                _ => null,
            };
            if (tool is { } selected)
            {
                e.Handled = true;
                // The Comment ribbon tab is selected together with the tool.
                vm.RibbonTab = RibbonTab.Comment;
                vm.ActiveTool = selected;
            }
            else if (e.Key == Key.F && this.FindControl<Button>("FilesButton") is { } filesButton)
            {
                e.Handled = true;
                filesButton.Flyout?.ShowAt(filesButton);
            }
            else if (e.Key == Key.Left)
            {
                e.Handled = true;
                vm.GoBackView();
            }
            else if (e.Key == Key.Right)
            {
                e.Handled = true;
                vm.GoForwardView();
            }
            return;
        }

        if (ctrl && alt)
        {
            switch (e.Key)
            {
                case Key.I:
                    e.Handled = true;
                    OnInsertImageClick(this, args);
                    break;
                case Key.X:
                    e.Handled = true;
                    vm.ActiveTool = AnnotationTool.Screenshot;
                    break;
            }
            return;
        }

        if (ctrl && shift)
        {
            switch (e.Key)
            {
                case Key.S:
                    e.Handled = true;
                    await SaveAsAsync();
                    break;
                case Key.Z:
                    // Inside a text box the press stays unhandled and redo is skipped.
                    // Ctrl+Shift+Z is a second redo key next to Ctrl+Y.
                    if (inTextBox) break;
                    e.Handled = true;
                    await vm.RedoAsync();
                    break;
                case Key.Left:
                    e.Handled = true;
                    // Left passes 270 instead of a negative angle, a quarter turn opposite to the
                    // 90 passed by Right.
                    await RotateCurrentAsync(270);
                    break;
                case Key.Right:
                    e.Handled = true;
                    await RotateCurrentAsync(90);
                    break;
                case Key.O:
                    e.Handled = true;
                    OnOcrClick(this, args);
                    break;
                case Key.E:
                    e.Handled = true;
                    OnExtractPagesClick(this, args);
                    break;
                case Key.D:
                    e.Handled = true;
                    OnDeletePagesClick(this, args);
                    break;
                case Key.B:
                    e.Handled = true;
                    OnInsertBlankClick(this, args);
                    break;
                case Key.P:
                    e.Handled = true;
                    OnInsertFromPdfClick(this, args);
                    break;
                case Key.C:
                    e.Handled = true;
                    vm.RibbonTab = RibbonTab.Page;
                    vm.ActiveTool = AnnotationTool.Crop;
                    break;
                case Key.H:
                    e.Handled = true;
                    // The value "2" reaches OnAutoScrollClick through the Tag of a newly created
                    // Control used as sender.
                    OnAutoScrollClick(new Control { Tag = "2" }, args);
                    break;
                case Key.I:
                    e.Handled = true;
                    OnInsertFromImageClick(this, args);
                    break;
                case Key.R:
                    e.Handled = true;
                    vm.RibbonTab = RibbonTab.Page;
                    // Ctrl+Shift+R applies no page size. It only switches to the Page tab and
                    // shows an info message.
                    vm.ReportInfo(Loc.T("Format unter „Seitengröße“ wählen."));
                    break;
            }
            return;
        }

        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.S:
                    e.Handled = true;
                    await SaveAsync();
                    break;
                case Key.P:
                    e.Handled = true;
                    OnPrintClick(this, args);
                    break;
                case Key.F:
                    e.Handled = true;
                    // The search panel is shown first and its box focused after. If no TextBox
                    // named SearchBox is found, only the panel appears.
                    vm.SearchVisible = true;
                    this.FindControl<TextBox>("SearchBox")?.Focus();
                    break;
                case Key.D:
                    e.Handled = true;
                    OnInfoClick(this, args);
                    break;
                case Key.H:
                    e.Handled = true;
                    vm.HighlightFormFields = !vm.HighlightFormFields;
                    break;
                case Key.B:
                    e.Handled = true;
                    OnAddBookmarkClick(this, args);
                    break;
                case Key.W:
                    e.Handled = true;
                    await CloseTabAsync(vm);
                    break;
                case Key.Z:
                    // Undo, redo and Ctrl+Up/Down are skipped inside text boxes so that field
                    // handles the key itself.
                    if (inTextBox) break;
                    e.Handled = true;
                    await vm.UndoAsync();
                    break;
                case Key.Y:
                    if (inTextBox) break;
                    e.Handled = true;
                    await vm.RedoAsync();
                    break;
                // Numpad and main-row keys are both mapped, so zoom works on either keyboard
                // layout.
                case Key.Add:
                case Key.OemPlus:
                    e.Handled = true;
                    vm.ZoomIn();
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    e.Handled = true;
                    vm.ZoomOut();
                    break;
                // Ctrl+0 to Ctrl+3 choose a zoom fit: page, actual, width and height. Ctrl+4 to
                // Ctrl+6 choose the view mode: single, double and continuous.
                case Key.D0:
                case Key.NumPad0:
                    e.Handled = true;
                    ApplyFit(vm, ZoomFit.Page);
                    break;
                case Key.D1:
                case Key.NumPad1:
                    e.Handled = true;
                    ApplyFit(vm, ZoomFit.Actual);
                    break;
                case Key.D2:
                case Key.NumPad2:
                    e.Handled = true;
                    ApplyFit(vm, ZoomFit.Width);
                    break;
                case Key.D3:
                case Key.NumPad3:
                    e.Handled = true;
                    ApplyFit(vm, ZoomFit.Height);
                    break;
                case Key.D4:
                case Key.NumPad4:
                    e.Handled = true;
                    SetViewMode(PageViewMode.Single);
                    break;
                case Key.D5:
                case Key.NumPad5:
                    e.Handled = true;
                    SetViewMode(PageViewMode.Double);
                    break;
                case Key.D6:
                case Key.NumPad6:
                    e.Handled = true;
                    SetViewMode(PageViewMode.Continuous);
                    break;
                case Key.Up:
                    if (inTextBox) break;
                    e.Handled = true;
                    vm.GoPreviousPage();
                    break;
                case Key.Down:
                    if (inTextBox) break;
                    e.Handled = true;
                    vm.GoNextPage();
                    break;
            }
            return;
        }

        // Plain keys in a text box are left alone so Home, End and the arrow keys keep moving the
        // caret.
        if (inTextBox || alt) return;

        switch (e.Key)
        {
            case Key.Home:
                e.Handled = true;
                vm.GoFirstPage();
                break;
            case Key.End:
                e.Handled = true;
                vm.GoLastPage();
                break;
            // PageUp and Left both go back one page; PageDown and Right both go forward.
            case Key.PageUp:
            case Key.Left:
                e.Handled = true;
                vm.GoPreviousPage();
                break;
            case Key.PageDown:
            case Key.Right:
                e.Handled = true;
                vm.GoNextPage();
                break;
        }
    }

    private async void OnOpenOfficeClick(object? sender, RoutedEventArgs e)
    {
        // The sender's Tag picks the dialog title and patterns. A missing or unknown Tag joins the
        // Word, Excel and PowerPoint pattern lists into one filter.
        var (title, patterns) = ((sender as Control)?.Tag as string) switch
        {
            "word" => (Loc.T("Word-Datei wählen"), WordPatterns),
            "excel" => (Loc.T("Excel-Datei wählen"), ExcelPatterns),
            "ppt" => (Loc.T("PowerPoint-Datei wählen"), PowerPointPatterns),
            _ => (Loc.T("Office-Datei öffnen"), WordPatterns.Concat(ExcelPatterns).Concat(PowerPointPatterns).ToArray()),
        };

        // The converter is checked before the picker opens, so no file is chosen when conversion
        // is impossible. The error only shows if the shell has an active tab.
        if (!new OfficeConversionService().IsAvailable)
        {
            _shell.Active?.ReportError(Loc.T("Für die Konvertierung wird LibreOffice benötigt (nicht gefunden)."));
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Loc.T("Office-Dokumente")) { Patterns = patterns }],
        });
        // Only the first picked file is used, and a file with no local path is ignored.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            await OpenOfficeFileAsync(path);
    }
}
