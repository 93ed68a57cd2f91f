/*
 * Drives documents, tabs and viewing through MainViewModel, ShellViewModel and, where the window's
 * wiring matters, a headless MainWindow. LoadAsync saves PDF bytes to a temporary file and loads
 * them without adding them to the recent list, and Encrypted writes a blank password-protected
 * file. Most tests then edit through EditAsync or EditBookmarkAsync and read the session's current
 * bytes back with PdfSharp or the text service. AppState.Current is shared by all tests, so the
 * test that changes the default view mode restores it in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using PdfSharp.Pdf.IO;
using PeDeF.Core;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J1–J16: documents, tabs and viewing, through the view model as the window joins it.</summary>
public class DocumentJobTests
{
    /// <summary>
    /// Both pages hold "hallo" in some letter case, so a case-insensitive search finds one hit on
    /// each page.
    /// </summary>
    private static readonly byte[] TwoPages = TestPdf.Make(
        [("Hallo Welt", 100, 100)], [("Zweite Seite hallo", 100, 100)]);

    /// <summary>
    /// Fails the test at once if loading is refused, so callers always get a loaded view model.
    /// </summary>
    private static async Task<MainViewModel> LoadAsync(byte[] pdf, string? password = null)
    {
        var vm = new MainViewModel();
        Assert.True(await vm.LoadPdfAsync(TestPdf.Save(pdf), password, remember: false));
        return vm;
    }

    private static string Encrypted(string password)
    {
        // A blank document gets an open password and is written as a copy to a unique path, giving
        // an encrypted file for the password tests.
        var session = PdfEditSession.CreateBlank();
        session.SetPassword(password);
        var path = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        session.SaveCopy(path);
        return path;
    }

    [AvaloniaFact]
    public async Task J1_OpeningTheSameFileTwiceActivatesItsTab()
    {
        var path = TestPdf.Save(TwoPages);
        var window = new MainWindow();
        window.Show();
        // The second open of the same path must reuse the tab already holding it, so apart from
        // the start tab just one tab exists.
        await window.OpenPathAsync(path);
        await window.OpenPathAsync(path);
        var tabs = window.FindControl<ItemsControl>("TabList")!.ItemsSource!.Cast<MainViewModel>();
        Assert.Single(tabs, t => !t.IsStartTab);
        window.Close();
    }

    [AvaloniaFact]
    public async Task J1_AFailedOpenLeavesItsErrorInTheActiveTab()
    {
        var window = new MainWindow();
        window.Show();
        // The bytes are not a PDF, so opening fails; no document tab is kept and the error lands
        // in the start tab, which stays active.
        await window.OpenPathAsync(TestPdf.Save("kein PDF"u8.ToArray(), "kaputt.pdf"));

        var active = (MainViewModel)window.DataContext!;
        Assert.True(active.IsStartTab);
        Assert.True(active.StatusIsError);
        Assert.StartsWith("Konnte nicht geöffnet werden:", active.StatusMessage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task J1_AWrongPasswordIsRefused()
    {
        var path = Encrypted("richtig");
        var vm = new MainViewModel();

        // The third argument is the remember flag; a wrong password returns false with an error
        // status, and the same view model still accepts the right one afterwards.
        Assert.False(await vm.LoadPdfAsync(path, "falsch", false));
        Assert.True(vm.StatusIsError);
        Assert.True(await vm.LoadPdfAsync(path, "richtig", false));
    }

    [Fact]
    public void J1_TheLaunchOpensTheFirstExistingLocalPdf()
    {
        var existing = TestPdf.Save(TwoPages);
        var link = Path.Combine(TestPdf.Home, Guid.NewGuid() + "-link.pdf");
        File.CreateSymbolicLink(link, existing);
        // The method is private and static, so reflection finds it, and it is invoked with a null
        // target and the argument array as its one parameter.
        var first = typeof(App).GetMethod("FirstPdfArgument", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;

        // Skips a switch, a missing file and a non-PDF and returns the first existing PDF, even
        // though a second one follows.
        Assert.Equal(existing, first.Invoke(null, [new[] { "--debug", "fehlt.pdf", "notiz.txt", existing, TestPdf.Save(TwoPages) }]));
        // A symbolic link to a PDF yields the linked file's path.
        Assert.Equal(existing, first.Invoke(null, [new[] { link }]));
    }

    [AvaloniaFact]
    public async Task J2_NewBlankGivesOnePage()
    {
        var vm = new MainViewModel();
        // A blank document exists only in memory, so it starts out changed.
        Assert.True(await vm.NewBlankAsync());
        Assert.Single(vm.Pages);
        Assert.True(vm.IsDirty);
    }

    [AvaloniaFact]
    public async Task J3_SavingIsRefusedInDemoModeAndTheSessionWritesBehindTheCheck()
    {
        var vm = await LoadAsync(TwoPages);
        var target = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");

        // In demo mode the view model refuses to save, writes nothing and says so in the status;
        // the session itself still writes the file, so the refusal sits in the view model.
        Assert.False(await vm.SaveAsync(target));
        Assert.False(File.Exists(target));
        Assert.Contains("Demo", vm.StatusMessage);

        vm.Session!.Save(target);
        Assert.Equal(2, PdfReader.Open(target, PdfDocumentOpenMode.Import).PageCount);
    }

    [AvaloniaFact]
    public async Task J4_ARotationIsUndoneAndRedone()
    {
        var vm = await LoadAsync(TwoPages);
        // Reads the first page's /Rotate from the current bytes, so each check sees what undo and
        // redo actually wrote.
        static int Rotation(MainViewModel vm) => PdfReader.Open(new MemoryStream(vm.Session!.CurrentBytes), PdfDocumentOpenMode.Import).Pages[0].Rotate;
        Assert.True(await vm.EditAsync(s => s.RotatePages([0], 90)));
        Assert.Equal(90, Rotation(vm));

        await vm.UndoAsync();
        Assert.Equal(0, Rotation(vm));
        await vm.RedoAsync();
        Assert.Equal(90, Rotation(vm));
    }

    [AvaloniaFact]
    public async Task J5_TabsCycleAndTheStartTabStays()
    {
        var shell = new ShellViewModel();
        var first = shell.NewTab();
        var second = shell.NewTab();
        Assert.Same(second, shell.Active);

        // Cycling forward from the last tab wraps round to the start tab.
        shell.Cycle(1);
        Assert.True(shell.Active!.IsStartTab);
        shell.CloseTab(first);
        // With the start tab and the second tab left, closing the start tab still leaves two tabs,
        // so the start tab stays.
        shell.CloseTab(shell.Tabs.First(t => t.IsStartTab));
        Assert.Equal(2, shell.Tabs.Count);

        // A tab closed in the window no longer hears the shared settings.
        var (window, vm) = await TestApp.OpenAsync(TwoPages);
        // Ctrl+W closes the active document tab; the window then falls back to the start tab,
        // which the wait checks before the settings are committed.
        window.KeyPressQwerty(Avalonia.Input.PhysicalKey.W, Avalonia.Input.RawInputModifiers.Control);
        await TestApp.Until(() => ((MainViewModel)window.DataContext!).IsStartTab);
        var heard = false;
        vm.PropertyChanged += (_, _) => heard = true;
        // Committing settings notifies the tabs that listen to them; the closed tab's handler must
        // stay silent.
        AppState.Current.CommitSettings();
        Assert.False(heard);
        window.Close();
    }

    [AvaloniaFact]
    public void J6_RecentFilesAreNewestFirstLocalPdfsOnly()
    {
        // The service keeps its own unique json file, so this test never touches the app's recent
        // list.
        var service = new RecentFilesService(Path.Combine(TestPdf.Home, Guid.NewGuid() + ".json"));
        var a = TestPdf.Save(TwoPages, "a.pdf");
        var b = TestPdf.Save(TwoPages, "b.pdf");
        service.Add(a);
        service.Add(b);
        // A non-PDF and a network share path are ignored, so only the two local PDFs are listed,
        // newest first.
        service.Add(Path.Combine(TestPdf.Home, "notiz.txt"));
        service.Add(@"\\server\share\c.pdf");

        Assert.Equal([b, a], service.Load().Select(f => f.Path));
        // Adding a listed file again moves it to the front instead of listing it twice.
        service.Add(a);
        Assert.Equal([a, b], service.Load().Select(f => f.Path));
        // After sixty more adds the list holds no more than fifty entries.
        for (int i = 0; i < 60; i++) service.Add(Path.Combine(TestPdf.Home, $"f{i}.pdf"));
        Assert.Equal(50, service.Load().Count);
    }

    [AvaloniaFact]
    public async Task J6_APasswordOpenedFileIsNotRemembered()
    {
        var path = Encrypted("geheim");

        // Even with remember set, a file opened with a password stays out of the shared recent
        // list.
        Assert.True(await new MainViewModel().LoadPdfAsync(path, "geheim", true));
        Assert.DoesNotContain(AppState.Current.RecentFiles, r => r.Path == path);
    }

    [AvaloniaFact]
    public async Task J7_TheRecoveredCopyOpensUnderTheOriginalPath()
    {
        var original = TestPdf.Save(TwoPages);
        // The store lives in its own unique folder, so Pending sees only this test's entry.
        var store = new RecoveryStore(Path.Combine(TestPdf.Home, "recovery-" + Guid.NewGuid()));
        var changed = PdfEditSession.Open(original);
        changed.DeletePages([1]);
        var entry = new RecoveryEntry("abc123", "bericht.pdf", original, DateTime.UtcNow);
        // The changed session's SaveCopy is passed as the writer, so the store holds the one-page
        // version under this entry.
        store.Save(entry, changed.SaveCopy);
        Assert.Single(store.Pending());

        var vm = new MainViewModel();
        // The recovered copy is loaded from the store's file, then AdoptRecovered points the tab
        // back at the original path and name while keeping the recovered one-page content.
        Assert.True(await vm.LoadPdfAsync(store.FileOf(entry), null, false));
        vm.AdoptRecovered(entry);

        Assert.Single(vm.Pages);
        Assert.Equal(original, vm.CurrentPath);
        Assert.Equal("bericht.pdf", vm.DocumentName);
        store.Remove(entry.Id);
        Assert.Empty(store.Pending());
    }

    [AvaloniaFact]
    public async Task J9_AChangedDescriptionIsKept()
    {
        var vm = await LoadAsync(TwoPages);

        // The change goes through EditAsync, so it lands in the session's bytes, where the
        // metadata service reads it back along with the unchanged page count.
        Assert.True(await vm.EditAsync(s => s.SetDescription(new PdfDescription("Bericht", "Erika", "Umsatz", "pdf"))));

        var details = new PdfMetadataService().ReadDetails(vm.Session!.CurrentBytes);
        Assert.Equal("Bericht", details.Description.Title);
        Assert.Equal("Erika", details.Description.Author);
        Assert.Equal(2, details.PageCount);
    }

    [AvaloniaFact]
    public async Task J10_ThePageBoxFollowsNavigationAndHistory()
    {
        var vm = await LoadAsync(TestPdf.Make([], [], [], [], []));

        // Page text is one-based: "4" goes to index 3 and the page box shows 4.
        Assert.True(vm.TryGoToPageText("4"));
        Assert.Equal("4", vm.PageNumberText);
        vm.GoNextPage();
        // Going back returns to where the view stood before the jump, not to the page before the
        // last step: after going to page 4 and on to 5, it lands on index 0.
        vm.GoBackView();
        Assert.Equal(0, vm.CurrentPageIndex);
        // Nine is past the five pages, so the text is refused.
        Assert.False(vm.TryGoToPageText("9"));
    }

    [AvaloniaFact]
    public async Task J10_SingleViewHoldsTheCurrentPageAfterALoadAndAnEdit()
    {
        var settings = AppState.Current.Settings;
        var before = settings.DefaultViewMode;
        // The view mode is shared application state, so the finally block puts it back for later
        // tests.
        settings.DefaultViewMode = "Single";
        try
        {
            var (window, vm) = await TestApp.OpenAsync(TestPdf.Make([], [], []));
            var list = window.FindControl<ItemsControl>("PageList")!;
            // In single view the page list holds only the current page, at first the first one.
            Assert.Same(vm.Pages[0], Assert.Single(list.ItemsSource!.Cast<object>()));

            vm.GoToPage(2);
            // After the edit rebuilds the pages, the list must hold the third page again instead
            // of falling back to the first.
            Assert.True(await vm.EditAsync(s => s.RotatePages([2], 90)));

            Assert.Same(vm.Pages[2], Assert.Single(list.ItemsSource!.Cast<object>()));
            window.Close();
        }
        finally
        {
            settings.DefaultViewMode = before;
        }
    }

    [AvaloniaFact]
    public async Task J11_ZoomRelaysThePages()
    {
        var vm = await LoadAsync(TwoPages);
        var before = vm.Pages[0].DisplayWidth;

        vm.SetZoom(2);

        // Zoom 2 should give twice the width measured before, compared to whole units.
        Assert.Equal(2 * before / vm.ZoomFactor * vm.ZoomFactor, vm.Pages[0].DisplayWidth, 0);
        Assert.Equal("200%", vm.ZoomText);
        // The zoom text is a percentage, so "50" sets a factor of 0.5.
        Assert.True(vm.TrySetZoomText("50"));
        Assert.Equal(0.5, vm.ZoomFactor, 2);
    }

    [AvaloniaFact]
    public async Task J12_PanelsAndThePageGridFollowTheirFlags()
    {
        var vm = await LoadAsync(TwoPages);

        // Toggling the bookmarks panel opens it with the outline shown; toggling it again closes
        // the side panel.
        vm.ToggleSidePanel(SidePanel.Bookmarks);
        Assert.True(vm.ShowOutline);
        vm.ToggleSidePanel(SidePanel.Bookmarks);
        Assert.False(vm.SidePanelOpen);
        vm.RibbonTab = RibbonTab.Page;
        Assert.True(vm.PageGridVisible);
    }

    [AvaloniaFact]
    public async Task J13_PaperColourAndThemeApply()
    {
        var vm = await LoadAsync(TwoPages);

        // Sepia gives a tint that is not transparent; paper colour and theme are set back at the
        // end, since both are shared state.
        vm.SetPaperColor("Sepia");
        Assert.NotEqual(Colors.Transparent, ((ISolidColorBrush)vm.PaperTint).Color);
        App.ApplyTheme("Dark");
        Assert.Equal(Avalonia.Styling.ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        vm.SetPaperColor("White");
        App.ApplyTheme("Light");
    }

    [AvaloniaFact]
    public async Task J14_TheSlideShowsLastPageBecomesTheCurrentPage()
    {
        var (window, vm) = await TestApp.OpenAsync(TestPdf.Make([], [], []));
        // Single view keeps one page in the list, so the last check can see the page the slide
        // show ended on.
        vm.ViewMode = PageViewMode.Single;
        // Started from the ribbon: its button keeps the main window's keyboard focus.
        var ribbonButton = window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Präsentation");
        Assert.True(ribbonButton.Focus());
        // The click handler runs through a helper while the ribbon button holds focus; the show
        // must open as a window owned by the main window.
        WindowsOnlyJobTests.Click(window, "OnSlideShowClick", ribbonButton);
        var show = Assert.IsType<PresentationWindow>(Assert.Single(window.OwnedWindows));

        // End jumps to the last slide and Escape closes the show; the wait covers both the index
        // reaching 2 and the window hiding.
        show.KeyPressQwerty(Avalonia.Input.PhysicalKey.End, Avalonia.Input.RawInputModifiers.None);
        show.KeyPressQwerty(Avalonia.Input.PhysicalKey.Escape, Avalonia.Input.RawInputModifiers.None);

        await TestApp.Until(() => vm.CurrentPageIndex == 2 && !show.IsVisible);
        Assert.Same(vm.Pages[2], Assert.Single(window.FindControl<ItemsControl>("PageList")!.ItemsSource!.Cast<object>()));
        window.Close();
    }

    [AvaloniaFact]
    public async Task J15_SearchHighlightsAndCountsTheHits()
    {
        var vm = await LoadAsync(TwoPages);
        vm.SearchQuery = "hallo";

        await vm.RunSearchAsync();

        // The query matches one word on each page, so the status counts two hits and marks the
        // first; NextMatch then moves to the second page.
        Assert.Equal("1 von 2", vm.SearchStatus);
        Assert.Single(vm.Pages[0].SearchHighlights);
        vm.NextMatch();
        Assert.Equal(1, vm.CurrentPageIndex);

        // On a page turned in the program the line runs down the page, at 742 of 842 pt across from 100 of 595 pt down.
        Assert.True(await vm.EditAsync(s => s.RotatePages([1], 90)));
        var hit = Assert.Single(new PdfTextService().Search(vm.Session!.CurrentBytes, "Zweite"));
        Assert.Equal(1, hit.PageIndex);
        // These ranges hold 742 / 842, about 0.881, and 100 / 595, about 0.168.
        Assert.InRange(hit.X, 0.86, 0.89);
        Assert.InRange(hit.Y, 0.16, 0.18);

        // Three lines turned right run down the page: a phrase of the middle one is found on it alone.
        vm = await LoadAsync(TestPdf.Make([("Erste Zeile hier", 100, 100), ("Zweite Zeile dort", 100, 120), ("Dritte Zeile da", 100, 140)]));
        Assert.True(await vm.EditAsync(s => s.RotatePages([0], 90)));
        // The phrase hit must share the column of the word "dort" and end where it ends, yet be
        // more than twice its height, since on the turned page the phrase runs down across both
        // words.
        var phrase = Assert.Single(new PdfTextService().Search(vm.Session!.CurrentBytes, "Zeile dort"));
        var dort = new PdfTextService().GetWords(vm.Session.CurrentBytes, 0).Single(w => w.Text == "dort");
        Assert.Equal((dort.X, dort.Width), (phrase.X, phrase.Width));
        Assert.Equal(dort.Y + dort.Height, phrase.Y + phrase.Height, 0.001);
        Assert.True(phrase.Height > 2 * dort.Height);
    }

    [AvaloniaFact]
    public async Task J16_BookmarksAreListedWithTheirPages()
    {
        var vm = await LoadAsync(TwoPages);

        // The bookmark goes through EditBookmarkAsync, after which the outline lists it with page
        // index 1.
        Assert.True(await vm.EditBookmarkAsync(s => s.AddBookmark(1, "Ende")));

        var entry = Assert.Single(vm.Outline);
        Assert.Equal(("Ende", 1), (entry.Title, entry.PageIndex));
    }

    [AvaloniaFact]
    public async Task J16_ThePanelFollowsUndoAndPageEdits()
    {
        var vm = await LoadAsync(TestPdf.Make([], [], []));
        foreach (var (page, title) in new[] { (0, "Eins"), (1, "Zwei"), (2, "Drei") })
            Assert.True(await vm.EditBookmarkAsync(s => s.AddBookmark(page, title)));

        // Deleting "Zwei" and undoing brings it back; deleting the third row next must remove
        // "Drei", so the rows were rebuilt after the undo.
        Assert.True(await vm.EditBookmarkAsync(s => s.DeleteBookmark(vm.IndexOfOutline(vm.Outline[1]))));
        await vm.UndoAsync();
        Assert.True(await vm.EditBookmarkAsync(s => s.DeleteBookmark(vm.IndexOfOutline(vm.Outline[2]))));
        Assert.Equal(["Eins", "Zwei"], vm.Outline.Select(o => o.Title));

        // Deleting the first page removes its bookmark and moves "Zwei" to index 0; deleting
        // "Zwei" then leaves the outline empty.
        Assert.True(await vm.EditAsync(s => s.DeletePages([0])));
        Assert.Contains(vm.Outline, o => (o.Title, o.PageIndex) == ("Zwei", 0));
        // The rows after a deleted page's bookmark still name their own entries.
        Assert.True(await vm.EditBookmarkAsync(s => s.DeleteBookmark(vm.IndexOfOutline(vm.Outline.Single(o => o.Title == "Zwei")))));
        Assert.Empty(vm.Outline);
    }
}
