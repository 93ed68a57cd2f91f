/*
 * Implements the main window's shell behaviour: tab dragging, reordering and tear-off, window
 * placement save and restore, close confirmation, the custom Windows title bar, tab and file
 * menus, the recent-files lists, ribbon and side-panel toggles, zoom and page boxes, and page
 * rotation. Pointer handlers on the tab strip share the drag fields: a drag becomes active only
 * after a movement threshold, reorders `_shell.Tabs` live while it runs, and on release may move
 * the tab into a new window. `InitShell` must run before the window opens, because it registers
 * the window in `OpenWindows` and the `Opened` hook that restores placement depends on that count.
 * Most handlers act on the `MainViewModel` in `DataContext` or on `_shell.Active`, and delegate
 * the real work to it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PeDeF.Core;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    private void OnTabStripPointerMoved(object? sender, PointerEventArgs e)
    {
        // Does nothing unless a drag candidate is recorded in `_dragTab`.
        if (_dragTab is null || sender is not Control host)
        {
            return;
        }

        var now = e.GetPosition(host);
        if (!_draggingTab)
        {
            // Dead zone: the drag starts only after the pointer moves at least 10 px on either
            // axis. For example, dx 4 and dy 12 starts the drag. Capturing the pointer keeps move
            // and release events on the strip even when the pointer leaves it.
            if (Math.Abs(now.X - _dragTabOrigin.X) < 10 && Math.Abs(now.Y - _dragTabOrigin.Y) < 10)
            {
                return;
            }

            _draggingTab = true;
            e.Pointer.Capture(host);
        }

        // Walks up from the element under the pointer to the nearest control with class "tab"
        // whose DataContext is a tab view model. The start tab, the dragged tab itself and a
        // failed midpoint translation all end the step.
        var hit = host.InputHitTest(now) as Visual;
        var tabControl = hit?.GetSelfAndVisualAncestors()
            .OfType<Control>()
            .FirstOrDefault(c => c.DataContext is MainViewModel && c.Classes.Contains("tab"));
        if (tabControl?.DataContext is not MainViewModel other
            || other.IsStartTab
            || other == _dragTab
            || tabControl.TranslatePoint(
                new Point(tabControl.Bounds.Width / 2, 0), host) is not { } center)
        {
            return;
        }

        // Live reordering: move only once the pointer has crossed the other
        // tab's midpoint, so the dragged tab never flickers between positions.
        var from = _shell.Tabs.IndexOf(_dragTab);
        var to = _shell.Tabs.IndexOf(other);
        // Index 0 and not-found (-1) are rejected, so nothing moves into or out of the first slot.
        // Example: from 3 to 1 (moving left) waits until `now.X` is left of the target's midpoint;
        // moving right waits until it passes the midpoint.
        if (from <= 0 || to <= 0
            || (to < from ? now.X >= center.X : now.X <= center.X))
        {
            return;
        }

        _shell.Tabs.Move(from, to);
    }

    private void OnTabStripPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The drag state is cleared before the early return, so every release ends a pending or
        // active drag, even one that never crossed the dead zone.
        var dragged = _dragTab;
        var wasDragging = _draggingTab;
        _dragTab = null;
        _draggingTab = false;
        if (!wasDragging || dragged is null || sender is not Control host)
        {
            return;
        }

        // Only Y is measured: reorders keep the dragged tab under the cursor,
        // so X never indicates a move out of the strip.
        e.Pointer.Capture(null);
        e.Handled = true;
        var y = e.GetPosition(host).Y;
        // 40 px of slack above and below the strip. With a strip 36 px high, a drop at y = 80 (>
        // 76) or y = -50 tears the tab off.
        if (y < -40 || y > host.Bounds.Height + 40) // dropped off the tab area
        {
            MoveTabToNewWindow(dragged);
        }
    }

    private void InitShell()
    {
        // Every window registers itself here. `RestorePlacement` uses the count, and `LeaveWindow`
        // removes the entry again.
        OpenWindows.Add(this);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Closing += OnWindowClosing;
        // Restore once the window handle exists.
        Opened += (_, _) => RestorePlacement();

        // Tab drag & drop: mouse moves reorder tabs live; releasing away from
        // the tab strip tears the tab off into a new window.
        if (this.FindControl<ItemsControl>("TabList") is { } tabList)
        {
            // `handledEventsToo` lets the strip see presses, moves and releases that the tab
            // controls inside it have already handled.
            tabList.AddHandler(InputElement.PointerPressedEvent, OnTabStripPointerPressed,
                RoutingStrategies.Bubble, handledEventsToo: true);
            tabList.AddHandler(InputElement.PointerMovedEvent, OnTabStripPointerMoved,
                RoutingStrategies.Bubble, handledEventsToo: true);
            tabList.AddHandler(InputElement.PointerReleasedEvent, OnTabStripPointerReleased,
                RoutingStrategies.Bubble, handledEventsToo: true);
        }

        // Fit modes follow the viewport.
        if (this.FindControl<ScrollViewer>("ViewerScroll") is { } viewerScroll)
        {
            viewerScroll.SizeChanged += (_, _) => ReapplyFit();
            // Tunnel routing runs `StopAutoScroll` before any child of the viewer handles the
            // press.
            viewerScroll.AddHandler(InputElement.PointerPressedEvent,
                (_, _) => StopAutoScroll(), RoutingStrategies.Tunnel);
        }
    }

    private void RestorePlacement()
    {
        var settings = AppState.Current.Settings;
        // `OpenWindows` already contains this window, so only the first window restores. A saved
        // size below the minimums skips everything, including position and maximized state.
        if (OpenWindows.Count > 1
            || settings.WindowWidth < MinWidth || settings.WindowHeight < MinHeight)
        {
            return; // additional windows keep the default placement
        }

        Width = settings.WindowWidth;
        Height = settings.WindowHeight;
        // The saved coordinates are truncated to whole pixels. `Position` is applied only if some
        // screen's working area contains the saved top-left point.
        var position = new PixelPoint((int)settings.WindowX, (int)settings.WindowY);
        // Only restore onto a monitor that is still connected.
        if (Screens.All.Any(s => s.WorkingArea.Contains(position)))
        {
            Position = position;
        }

        if (settings.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SavePlacement()
    {
        var settings = AppState.Current.Settings;
        // The maximized flag is always saved. Bounds are saved only in the Normal state, so
        // maximized or minimized bounds never overwrite the restore size.
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        if (WindowState == WindowState.Normal)
        {
            settings.WindowX = Position.X;
            settings.WindowY = Position.Y;
            settings.WindowWidth = Width;
            settings.WindowHeight = Height;
        }

        AppState.Current.SaveSettings();
    }

    /// <summary>
    /// `async void` event handler: `e.Cancel` must be set before the first await, because the close
    /// decision is taken when the handler returns to its caller.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Second pass after the user confirmed: the re-entrant `Close()` comes straight here and
        // skips the dialog.
        if (_closeConfirmed)
        {
            LeaveWindow();
            return;
        }

        var docs = _shell.Documents.ToList();
        var dirty = docs.Count(d => d.IsDirty);
        // Unsaved changes take priority over the multi-tab warning. Example: 3 documents with 1
        // dirty gives the unsaved warning; 3 clean documents with the setting on gives the count
        // warning; 1 clean document closes silently.
        var warning = dirty > 0
            ? Loc.F($"{dirty} Registerkarte(n) mit ungespeicherten Änderungen. Trotzdem schließen?")
            : docs.Count > 1 && AppState.Current.Settings.WarnOnCloseMultipleTabs
                ? Loc.F($"{docs.Count} Registerkarten schließen?")
                : null;
        if (warning is null)
        {
            LeaveWindow();
            return;
        }

        e.Cancel = true;
        var dialog = new ConfirmWindow(warning, Loc.T("Schließen"));
        if (!await dialog.ShowDialog<bool>(this))
        {
            return;
        }

        // The flag is set before `Close()` so the nested closing event takes the confirmed path.
        _closeConfirmed = true;
        Close();
    }

    private void LeaveWindow()
    {
        // Saves the placement, discards recovery data for every document, releases every tab, and
        // then unregisters the window.
        SavePlacement();
        foreach (var doc in _shell.Documents)
        {
            doc.DiscardRecovery();
        }
        foreach (var tab in _shell.Tabs) tab.Release();

        OpenWindows.Remove(this);
    }

    private void InitTitleBar()
    {
        // The custom chrome is used only on Windows. Elsewhere `ExtendClientAreaToDecorationsHint`
        // stays false, which also disables the title-bar drag handler.
        if (!OperatingSystem.IsWindows())
        {
            return; // macOS keeps its traffic lights, Linux its server side bar
        }

        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        CaptionButtons.IsVisible = true;
        // Keeps the maximize/restore glyphs in sync with every `WindowState` change, including
        // ones made outside the caption buttons.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == WindowStateProperty)
            {
                UpdateMaximizeGlyph();
            }
        };
    }

    private void UpdateMaximizeGlyph()
    {
        var maximized = WindowState == WindowState.Maximized;
        MaximizeGlyph.IsVisible = !maximized;
        RestoreGlyph.IsVisible = maximized;
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses act, and only while the client area is extended.
        if (!ExtendClientAreaToDecorationsHint
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A double-click toggles maximize instead of starting a move drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        BeginMoveDrag(e);
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximizeClick(object? sender, RoutedEventArgs e) => ToggleMaximize();

    private void OnCloseWindowClick(object? sender, RoutedEventArgs e) => Close();

    private void OnTabPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Middle-click closes the tab (like browser tabs).
        if (e.GetCurrentPoint(this).Properties.IsMiddleButtonPressed
            && sender is Control { DataContext: MainViewModel vm } && !vm.IsStartTab)
        {
            // Marked handled so the press does not also go on to act as a normal tab press. The
            // close task is started without awaiting it.
            e.Handled = true;
            _ = CloseTabAsync(vm);
        }
    }

    private async Task CloseTabAsync(MainViewModel vm)
    {
        if (vm.IsStartTab)
        {
            return;
        }

        // A dirty tab is activated first so the confirmation dialog refers to the visible
        // document. Cancelling leaves the tab open.
        if (vm.IsDirty)
        {
            _shell.Active = vm;
            var dialog = new ConfirmWindow(Loc.F($"„{vm.TabTitle}“ hat ungespeicherte Änderungen. Trotzdem schließen?"),
                Loc.T("Schließen"));
            if (!await dialog.ShowDialog<bool>(this))
            {
                return;
            }
        }

        // Order: drop recovery data, remove the tab from the shell, then release the view model's
        // resources.
        vm.DiscardRecovery();
        _shell.CloseTab(vm);
        vm.Release();
    }

    private async void OnTabMenuClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string action, DataContext: MainViewModel vm }
            || vm.IsStartTab)
        {
            return;
        }

        // Close and move-to-window take the tab directly. Save, save-as and print work on
        // `_shell.Active`, so those tabs are activated first. An unknown action still activates
        // the tab but does nothing else.
        if (action is not ("close" or "newwindow"))
        {
            _shell.Active = vm; // mutating actions apply to the clicked tab
        }

        switch (action)
        {
            case "save": await SaveAsync(); break;
            case "saveas": await SaveAsAsync(); break;
            case "print": OnPrintClick(this, e); break;
            case "location": RevealInFileManager(vm); break;
            case "newwindow": MoveTabToNewWindow(vm); break;
            case "close": await CloseTabAsync(vm); break;
        }
    }

    /// <summary>Tears a tab out into its own window (also the drag-off gesture).</summary>
    private void MoveTabToNewWindow(MainViewModel vm)
    {
        // The same view model instance is removed here and adopted by the new window. It is not
        // released, so its state goes with it.
        _shell.CloseTab(vm);
        var window = new MainWindow();
        window._shell.AdoptTab(vm);
        window.Show();
    }

    private void OnOpenDocumentsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control host)
        {
            return;
        }

        // Rebuilt on each click. Every tab becomes an item that activates it, and the active tab
        // is shown semi-bold.
        var menu = new MenuFlyout();
        foreach (var tab in _shell.Tabs)
        {
            var target = tab;
            var item = new MenuItem
            {
                Header = tab.TabTitle,
                FontWeight = tab.IsActiveTab ? FontWeight.SemiBold : FontWeight.Normal,
            };
            item.Click += (_, _) => _shell.Active = target;
            menu.Items.Add(item);
        }

        menu.ShowAt(host);
    }

    private async void OnCloseFileClick(object? sender, RoutedEventArgs e)
    {
        if (_shell.Active is { } vm)
        {
            await CloseTabAsync(vm);
        }
    }

    private void OnOpenFileLocationClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            RevealInFileManager(vm);
        }
    }

    private static void RevealInFileManager(MainViewModel vm)
    {
        // Unsaved or deleted files are reported on the tab instead of launching a file manager.
        var path = vm.CurrentPath;
        if (path is null || !File.Exists(path))
        {
            vm.ReportError(Loc.T("Das Dokument wurde noch nicht gespeichert."));
            return;
        }

        RevealPath(path, vm);
    }

    private static void RevealPath(string path, MainViewModel vm)
    {
        try
        {
            // Windows: explorer with `/select` highlights the file. macOS: `open -R` reveals it in
            // Finder. Other systems open the containing folder with xdg-open, without selecting
            // the file. Any exception from starting the process is reported on the tab.
            if (OperatingSystem.IsWindows())
            {
                var explorer = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(explorer,
                    $"/select,\"{path}\"") { UseShellExecute = false });
            }
            else if (OperatingSystem.IsMacOS())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open",
                    ["-R", path]) { UseShellExecute = false });
            }
            else
            {
                var folder = Path.GetDirectoryName(path);
                if (folder is not null)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open",
                        [folder]) { UseShellExecute = false });
                }
            }
        }
        catch (Exception ex)
        {
            vm.ReportError(Loc.F($"Ordner konnte nicht geöffnet werden: {ex.Message}"));
        }
    }

    /// <summary>
    /// The recent submenu is found by name and rebuilt each time the Files menu opens, so it always
    /// reflects `AppState`.
    /// </summary>
    private void OnFilesMenuOpening(object? sender, EventArgs e)
    {
        if (sender is not MenuFlyout flyout
            || flyout.Items.OfType<MenuItem>().FirstOrDefault(i => i.Name == "FilesRecentMenu") is not { } recentMenu)
        {
            return;
        }

        recentMenu.Items.Clear();
        // At most 15 entries. Underscores are doubled so file names are not read as access-key
        // markers.
        foreach (var recent in AppState.Current.RecentFiles.Take(15))
        {
            var path = recent.Path;
            var item = new MenuItem { Header = recent.Name.Replace("_", "__") };
            ToolTip.SetTip(item, path);
            item.Click += async (_, _) => await OpenRecentPathAsync(path);
            recentMenu.Items.Add(item);
        }

        // The submenu is disabled when empty. The separator and the clear item are added only when
        // there are entries.
        recentMenu.IsEnabled = recentMenu.Items.Count > 0;
        if (recentMenu.Items.Count > 0)
        {
            recentMenu.Items.Add(new Separator());
            var clear = new MenuItem { Header = Loc.T("Liste leeren") };
            clear.Click += (_, _) => AppState.Current.ClearRecentOrSelection();
            recentMenu.Items.Add(clear);
        }
    }

    /// <summary>Opens a recent path, dropping stale entries.</summary>
    private async Task OpenRecentPathAsync(string path)
    {
        // A missing file is removed from the list and reported on the active tab, if there is one.
        // Nothing is opened.
        if (!File.Exists(path))
        {
            AppState.Current.RemoveRecent(path);
            _shell.Active?.ReportError(Loc.T("Datei nicht mehr vorhanden – aus der Liste entfernt."));
            return;
        }

        await OpenPathAsync(path);
    }

    private void OnRibbonTabClick(object? sender, RoutedEventArgs e)
    {
        // An unknown tag, a non-button sender or a missing view model ignores the click.
        if (DataContext is not MainViewModel vm
            || sender is not Button { Tag: string tag }
            || !Enum.TryParse<RibbonTab>(tag, out var tab))
        {
            return;
        }

        vm.RibbonTab = tab;
        vm.RibbonCollapsed = false; // clicking a tab unfolds the ribbon
    }

    private void OnRibbonTabDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e) =>
        OnToggleRibbonClick(sender, e); // double-click the active tab folds the ribbon

    private void OnToggleRibbonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.RibbonCollapsed = !vm.RibbonCollapsed;
        }
    }

    private void OnExitToolClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ActiveTool = AnnotationTool.None; // default view mode
        }
    }

    private void OnSidePanelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm
            && sender is Button { Tag: string tag } && Enum.TryParse<SidePanel>(tag, out var panel))
        {
            vm.ToggleSidePanel(panel);
        }
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        await new AboutWindow().ShowDialog(this);
    }

    private void OnFeedbackClick(object? sender, RoutedEventArgs e)
    {
        // Uses three version components, with a fixed fallback when the assembly has no version.
        // Subject and body are escaped with `EscapeDataString` so the newlines and spaces survive
        // in the mailto URI.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var body = "\n\n\n--\nPeDeF " + version + "\n"
                   + System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        OpenExternally("mailto:feedback@viewer.example?subject="
                       + Uri.EscapeDataString("PeDeF " + version + " feedback")
                       + "&body=" + Uri.EscapeDataString(body));
    }

    private Size ViewportSize()
    {
        // Returns a zero size when the scroll viewer is absent.
        return this.FindControl<ScrollViewer>("ViewerScroll") is { } sv ? sv.Bounds.Size : default;
    }

    private void OnFitClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm
            || (sender as Control)?.Tag is not string tag
            || !Enum.TryParse<ZoomFit>(tag, out var fit))
        {
            return;
        }

        ApplyFit(vm, fit);
    }

    private void ApplyFit(MainViewModel vm, ZoomFit fit)
    {
        var vp = ViewportSize();
        vm.ApplyFit(fit, vp.Width, vp.Height);
    }

    // Called when the viewport size changes: keep fit modes current.
    private void ReapplyFit()
    {
        // Only an active fit mode is recomputed on resize, so a manual zoom (`ZoomFit.None`) or an
        // empty tab keeps its zoom.
        if (DataContext is MainViewModel vm && vm.HasDocument && vm.Fit != ZoomFit.None)
        {
            ApplyFit(vm, vm.Fit);
        }
    }

    private void OnZoomPresetClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is MenuItem { Tag: string tag })
        {
            vm.TrySetZoomText(tag);
        }
    }

    private void OnZoomBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb || DataContext is not MainViewModel vm)
        {
            return;
        }

        // Enter commits the zoom text. An invalid value is reported, and the box is reset to
        // `vm.ZoomText` whether or not it was accepted.
        e.Handled = true;
        if (!vm.TrySetZoomText(tb.Text))
        {
            vm.ReportError(Loc.T("Ungültiger Zoomwert."));
        }

        tb.Text = vm.ZoomText; // normalise after Enter
    }

    private void OnZoomBoxLostFocus(object? sender, RoutedEventArgs e)
    {
        // Discard an unconfirmed edit on leave.
        if (sender is TextBox tb && DataContext is MainViewModel vm)
        {
            tb.Text = vm.ZoomText;
        }
    }

    private void OnPageBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox tb || DataContext is not MainViewModel vm)
        {
            return;
        }

        e.Handled = true;
        // Example: with 12 pages, entering "15" fails and shows the "1 to 12" message. The box
        // then shows the current page again.
        if (!vm.TryGoToPageText(tb.Text))
        {
            vm.ReportError(Loc.F($"Seite 1 bis {vm.Pages.Count} eingeben."));
        }

        tb.Text = vm.PageNumberText; // normalise after Enter
    }

    /// <summary>
    /// 270 degrees clockwise is the same as a quarter turn to the left.
    /// </summary>
    private async void OnRotateViewLeftClick(object? sender, RoutedEventArgs e) => await RotateCurrentAsync(270);

    private async void OnRotateViewRightClick(object? sender, RoutedEventArgs e) => await RotateCurrentAsync(90);

    private async Task RotateCurrentAsync(int degreesClockwise)
    {
        if (DataContext is not MainViewModel vm || !vm.HasDocument)
        {
            return;
        }

        // Rotates the selected pages, or the current page when nothing is selected, inside one
        // edit session.
        IReadOnlyList<int> pages = vm.SelectedPageIndices.Count > 0 ? vm.SelectedPageIndices : [vm.CurrentPageIndex];
        await vm.EditAsync(session => session.RotatePages(pages, degreesClockwise));
    }

    // Start-page recents commands (Open / remove / reveal in folder).
    private static RecentItem? RecentOf(object? sender) => (sender as Control)?.DataContext as RecentItem;

    private async void OnRecentOpenClick(object? sender, RoutedEventArgs e)
    {
        if (RecentOf(sender) is { } recent)
        {
            await OpenRecentPathAsync(recent.Path);
        }
    }

    private async void OnRecentRowDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (RecentOf(sender) is { } recent)
        {
            await OpenRecentPathAsync(recent.Path);
        }
    }

    private void OnRecentRemoveClick(object? sender, RoutedEventArgs e)
    {
        if (RecentOf(sender) is { } recent)
        {
            AppState.Current.RemoveRecent(recent.Path);
        }
    }

    private void OnRecentOpenFolderClick(object? sender, RoutedEventArgs e)
    {
        // Needs an active tab to report to. Without one, the click does nothing.
        if (RecentOf(sender) is { } recent && _shell.Active is { } vm)
        {
            if (File.Exists(recent.Path))
            {
                RevealPath(recent.Path, vm);
            }
            else
            {
                vm.ReportError(Loc.T("Datei nicht mehr vorhanden."));
            }
        }
    }
}
