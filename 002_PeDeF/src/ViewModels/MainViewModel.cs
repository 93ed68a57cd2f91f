/*
 * Drives one open PDF tab. It holds a PdfEditSession, renders its pages to bitmaps for Pages and
 * Thumbnails, and exposes view, tool, search, comment, form, link, attachment, signature and
 * recovery state for binding. Edits take one of two paths: EditAsync first burns in pending marks
 * through ApplyPending, runs the operation on a worker thread and re-renders every page, while
 * EditPageAsync runs the operation and re-renders one page only. After either path,
 * SyncSessionState refreshes the flags and RefreshCommentsAsync reloads comments and, through
 * RefreshDocumentPartsAsync, forms, links, attachments and image objects. Many async entry points
 * return early while IsLoading is set, so overlapping operations are refused rather than queued,
 * and Release must run when the tab closes to drop its AppState subscriptions.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using CommunityToolkit.Mvvm.ComponentModel;

using PeDeF.Core;
using PeDeF.Core.Licensing;


namespace PeDeF.ViewModels;

/// <summary>
/// Viewmodel eines geöffneten Dokuments – je Tab eine eigene Instanz; der globale Zustand
/// (Einstellungen, Zuletzt verwendet, Lizenz) liegt im <see cref="AppState"/>.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Property initializers run before this body, so App is already set when the handlers are
    /// attached. RibbonCollapsed is read from the ShowToolbar setting only once here, and
    /// OnSettingsChanged does not update it afterwards.
    /// </summary>
    public MainViewModel()
    {
        // Geteilter Zustand: Änderungen hier laufen in jeden offenen Tab mit (Toolbar-Bindings),
        // die dokumenteigene Statusanzeige meldet sich nur bei eigenen Meldungen (ReportError/ReportInfo).
        App.PropertyChanged += OnAppPropertyChanged;
        App.SettingsChanged += OnSettingsChanged;
        RibbonCollapsed = !App.Settings.ShowToolbar;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four names are forwarded, unchanged. They match the pass-through properties
        // IsLicensed, LicenseStatus, HasRecentFiles and RememberRecent of this class, so bindings
        // against the tab see the AppState change. Any other AppState property is ignored.
        if (e.PropertyName is nameof(AppState.IsLicensed)
            or nameof(AppState.LicenseStatus) or nameof(AppState.HasRecentFiles)
            or nameof(AppState.RememberRecent))
        {
            OnPropertyChanged(e.PropertyName);
        }
    }

    private void OnSettingsChanged()
    {
        // Both properties read App.Settings on each get and store nothing in the tab, so raising
        // the notification is enough to refresh them.
        OnPropertyChanged(nameof(StatusBarVisible));
        OnPropertyChanged(nameof(PaperTint));
    }

    /// <summary>Meldet einen geschlossenen Reiter vom geteilten Zustand ab, sonst hielte dieser ihn
    /// samt Seitenbildern fest.</summary>
    public void Release()
    {
        // Removes exactly the two method-group handlers added in the constructor. Call it once per
        // instance when the tab is closed.
        App.PropertyChanged -= OnAppPropertyChanged;
        App.SettingsChanged -= OnSettingsChanged;
    }

    /// <summary>
    /// Assigned once from AppState.Current by the initializer. All settings, recent-file and
    /// license access in this class goes through it.
    /// </summary>
    public AppState App { get; } = AppState.Current;

    public bool StatusBarVisible => App.Settings.ShowStatusBar;

    public void RemoveRecent(string path) => App.RemoveRecent(path);

    [ObservableProperty] private bool openedWithPassword;
    /// <summary>
    /// Also raises SignaturesStale, which combines this flag with HasSignatures. SyncSessionState
    /// normally sets it, and NewBlankAsync and ShowImportedAsync force it to true afterwards.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SignaturesStale))]
    private bool isDirty;
    [ObservableProperty] private bool canUndo;
    [ObservableProperty] private bool canRedo;
    /// <summary>
    /// Set only by ReportError, ReportInfo and ClearStatus, always together with StatusMessage.
    /// </summary>
    [ObservableProperty] private bool statusIsError;

    /// <summary>
    /// Converts PDF points to screen pixels at zoom 1. Example: a 612 pt wide page is 612 × 96 / 72
    /// = 816 pixels wide at 100 %.
    /// </summary>
    public const double PixelsPerPoint = 96.0 / 72.0;                       // Anzeige bei 100 %: 96 dpi

    // Kommentare
    [ObservableProperty] private string? commentFilter;
    [ObservableProperty] private bool hasComments;
    /// <summary>
    /// Comments is the filtered list shown in the side panel, and _allComments is the unfiltered
    /// set read from the document. Each page also holds its own share in its Comments collection,
    /// and RefreshCommentsAsync refills all three together.
    /// </summary>
    public ObservableCollection<CommentItem> Comments { get; } = [];
    private List<CommentItem> _allComments = [];

    /// <summary>True solange der Kommentare-Bereich eingeblendet ist.</summary>
    public bool ShowComments => SidePanel == SidePanel.Comments;

    // Ansicht
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CommentsVisible))]
    private bool commentsHidden;

    /// <summary>Einblendung umschalten – PDF nur dann neu rendern, wenn eines vorhanden ist.</summary>
    public async Task SetCommentsHiddenAsync(bool hidden)
    {
        // Returns without change when no document is open, another operation runs or the state
        // already matches, so a repeated click does not cause another full render.
        if (Session is null || IsLoading || CommentsHidden == hidden)
        {
            return;
        }
        CommentsHidden = hidden;
        // RefreshCommentsAsync recreates every CommentItem, so the selection is dropped first
        // instead of being left on an old item.
        SelectComment(null);
        IsLoading = true;
        try
        {
            // A full render is needed because RenderAllAsync passes !CommentsHidden to the
            // renderer, so the page bitmaps themselves include or omit the comment appearance.
            RebuildPages(await RenderAllAsync(Session));
            await RefreshCommentsAsync();
            ReportInfo(hidden ? Loc.T("Kommentare ausgeblendet.") : Loc.T("Kommentare eingeblendet."));
        }
        finally
        {
            IsLoading = false;
        }
    }

    public bool CommentsVisible => !CommentsHidden;

    /// <summary>
    /// Changed only through SelectComment, which keeps the items' IsSelected flags in step with it.
    /// </summary>
    public CommentItem? SelectedComment { get; private set; }

    // Werkzeugeinstellungen
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectTool))]
    private bool handTool;
    /// <summary>
    /// Hand and select are two sides of one flag, so exactly one of them is true at any moment.
    /// </summary>
    public bool SelectTool => !HandTool;
    /// <summary>
    /// Defaults for new marks. ToolOpacity is a percentage like the entries of Opacities, and
    /// StrokeWidth and TextSize start at values found in StrokeWidths and TextSizes.
    /// </summary>
    [ObservableProperty] private double strokeWidth = 1.5;
    [ObservableProperty] private double textSize = 12;
    [ObservableProperty] private int toolOpacity = 100;
    [ObservableProperty] private string textFont = "Sans";
    /// <summary>
    /// Static, so every tab offers the same family list from EmbeddedFontResolver.
    /// </summary>
    public static IReadOnlyList<string> TextFonts => EmbeddedFontResolver.Families;

    /// <summary>Autor neuer Kommentare: Einstellung, sonst der Windows-Benutzername.</summary>
    public string CommentAuthor =>
        !string.IsNullOrWhiteSpace(App.Settings.AnnotationAuthor) ? App.Settings.AnnotationAuthor.Trim() : Environment.UserName;

    /// <summary>
    /// Text and colour hex of the stamp placed next. Loc.T runs once in the initializer, so the
    /// text stays as it was translated when the tab was created.
    /// </summary>
    public (string, string) PendingStamp { get; set; } = (Loc.T("GENEHMIGT"), "#16A34A");
    public string PendingSymbol { get; set; } = "check";

    /// <summary>
    /// One renderer per tab, shared by RenderAllAsync and EditPageAsync.
    /// </summary>
    private readonly PdfRenderService _renderer = new();

    /// <summary>
    /// Uses the same arguments as the single-page render in EditPageAsync, so a re-rendered page
    /// matches its neighbours. The last argument is true while comments are shown.
    /// </summary>
    private Task<IReadOnlyList<byte[]>> RenderAllAsync(PdfEditSession session) =>
        _renderer.RenderBytesAsync(session.CurrentBytes, null, 150, !CommentsHidden);

    /// <summary>
    /// Änderung an einer einzelnen Seite (Kommentar, Formularfeld, Link …): nur dieses eine Bitmap
    /// neu rendern, die anderen Seiten bleiben unverändert.
    /// <paramref name="operation"/> ändert die Sitzung vor dem Rendern.
    /// </summary>
    public async Task<bool> EditPageAsync(int pageIndex, Action<PdfEditSession> operation)
    {
        // Refused when no document is open, another operation runs, the index lies outside Pages
        // (for example 5 when there are five pages) or the document is restricted. EnsureEditable
        // posts its own error message in the last case.
        if (Session is null || IsLoading || pageIndex < 0 || pageIndex >= Pages.Count || !EnsureEditable())
        {
            return false;
        }
        IsLoading = true;
        try
        {
            // The session is captured in a local, so the worker thread and the render below use
            // the one present when the edit started.
            var session = Session;
            // Unlike EditAsync, this path does not call ApplyPending. Marks still pending in the
            // page view models stay as overlays, because the page objects are kept and only their
            // image is swapped.
            await Task.Run(() => operation(session));
            var rendered = await _renderer.RenderPageBytesAsync(session.CurrentBytes, pageIndex, null, 150, !CommentsHidden);
            // The old bitmap is read before SetImage, because the page and its thumbnail share one
            // Bitmap instance and both switch to the new one below.
            var old = Pages[pageIndex].Image;
            var image = ToBitmap(rendered);
            Pages[pageIndex].SetImage(image);
            Thumbnails[pageIndex].SetImage(image);
            // Disposal is posted at Background priority rather than run at once, so it happens
            // after UI work queued at higher priority, once the views have taken the new image.
            Avalonia.Threading.Dispatcher.UIThread.Post(old.Dispose, Avalonia.Threading.DispatcherPriority.Background);
            // SyncSessionState picks up the dirty and undo flags. RefreshCommentsAsync then
            // reloads comments and the other document parts, since the operation may have changed
            // any of them.
            SyncSessionState();
            await RefreshCommentsAsync();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure of the operation or the render ends as a status message and false. If it
            // happens before SetImage, the page keeps its previous image.
            ReportError(Loc.F($"Aktion fehlgeschlagen: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task RefreshCommentsAsync()
    {
        if (Session is null)
        {
            return;
        }
        // WordsOf caches word positions per page, and an edit may change the text, so the whole
        // cache is dropped along with any active text selection.
        _wordCache.Clear();
        ClearTextSelection();
        // The selection is remembered as a (page, index) pair rather than as an object, because
        // every CommentItem is recreated below. Example: a comment selected at page 2, index 3 is
        // selected again if the new list has an entry with those numbers; otherwise the selection
        // becomes null.
        var keep = SelectedComment is null ? ((int, int)?)null : (SelectedComment.Info.PageIndex, SelectedComment.Info.Index);
        try
        {
            var bytes = Session.CurrentBytes;
            // The bytes are read on the calling thread, and only the listing runs on the worker.
            var found = await Task.Run(() => PdfCommentService.List(bytes));
            _allComments = found.Select(i => new CommentItem(i)).ToList();
        }
        catch
        {
            // If listing fails, no comments are shown instead of the caller failing, and the rest
            // of the refresh still runs.
            _allComments = [];
        }
        // Each page's own collection is cleared and refilled, so page overlays and the side list
        // are built from the same items.
        foreach (var page in Pages)
        {
            page.Comments.Clear();
            foreach (var comment in _allComments.Where(c => c.Info.PageIndex == page.Index))
            {
                page.Comments.Add(comment);
            }
        }
        HasComments = _allComments.Count > 0;
        // The filter is applied again to the new items, so an entered search term survives an
        // edit.
        ApplyCommentFilter();
        // Forms, links, attachments and image objects are reloaded here as well, so every caller
        // of RefreshCommentsAsync refreshes them too.
        await RefreshDocumentPartsAsync();
        SelectComment(keep is { } k
            ? _allComments.FirstOrDefault(c => c.Info.PageIndex == k.Item1 && c.Info.Index == k.Item2)
            : null);
    }

    private void ApplyCommentFilter()
    {
        // Trimmed once. A null, empty or whitespace-only filter shows every comment. Example: "
        // draft " becomes "draft" and matches a title "Draft v2", an author "DRAFT" or contents
        // containing the word, ignoring case.
        var filter = CommentFilter?.Trim();
        Comments.Clear();
        foreach (var comment in _allComments)
        {
            if (string.IsNullOrEmpty(filter)
                || comment.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || comment.Info.Author.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || comment.Info.Contents.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                Comments.Add(comment);
            }
        }
    }

    /// <summary>
    /// Keeps at most one item selected: the previous item is unmarked before the new one is marked,
    /// and null just clears the selection. The change notification and the redraw request are
    /// raised on every call, even when the same item is passed again.
    /// </summary>
    public void SelectComment(CommentItem? item)
    {
        if (SelectedComment is not null)
        {
            SelectedComment.IsSelected = false;
        }
        SelectedComment = item;
        if (item is not null)
        {
            item.IsSelected = true;
        }
        OnPropertyChanged(nameof(SelectedComment));
        SelectionRedrawRequested?.Invoke();
    }

    /// <summary>
    /// Raised whenever page overlays need redrawing without new page images: comment, text or
    /// object selection, form highlighting and refreshed document parts.
    /// </summary>
    public event Action? SelectionRedrawRequested;

    public Task<bool> AddCommentAsync(int pageIndex, Annotation shape, string? contents = null)
    {
        // The author is read here on the calling thread, so the lambda that EditPageAsync runs
        // inside Task.Run gets a fixed value.
        var author = CommentAuthor;
        return EditPageAsync(pageIndex, s =>
            s.ReplaceContent(PdfCommentService.Add(s.CurrentBytes, pageIndex, shape, author, contents)));
    }

    public Task<bool> SetCommentBoundsAsync(CommentItem item, Rect bounds)
    {
        // Page and index are copied out before the edit, because RefreshCommentsAsync replaces the
        // CommentItem objects afterwards.
        var page = item.Info.PageIndex;
        var index = item.Info.Index;
        return EditPageAsync(
            page,
            s =>
            s.ReplaceContent(PdfCommentService.SetBounds(
                    s.CurrentBytes, page, index, bounds.X, bounds.Y, bounds.Width, bounds.Height)));
    }

    public Task<bool> UpdateCommentAsync(CommentItem item, string text, string colorHex)
    {
        // As in SetCommentBoundsAsync, only this comment's page is re-rendered.
        var page = item.Info.PageIndex;
        var index = item.Info.Index;
        return EditPageAsync(
            page,
            s =>
            s.ReplaceContent(PdfCommentService.Update(s.CurrentBytes, page, index, text, colorHex)));
    }

    public async Task<bool> DeleteCommentsAsync(IReadOnlyCollection<CommentItem> items)
    {
        // An empty collection returns false without touching the selection.
        if (items.Count == 0)
        {
            return false;
        }
        // Deleting shifts which comments the remaining indices point to, so the selection is
        // cleared before anything is removed.
        SelectComment(null);
        // Groups the annotation indices by page. Example: items on pages 2, 2 and 5 give {2: [i,
        // j], 5: [k]}. One group takes the single-page path; two or more take EditAsync with a
        // full render.
        var byPage = items.GroupBy(i => i.Info.PageIndex).ToDictionary(g => g.Key, g => g.Select(i => i.Info.Index).ToList());
        if (byPage.Count == 1)
        {
            var (page, indices) = byPage.Single();
            return await EditPageAsync(
                page,
                s =>
                s.ReplaceContent(PdfCommentService.Delete(s.CurrentBytes, page, indices)));
        }
        // The deletions for all pages are chained on one byte array and stored with a single
        // ReplaceContent. EditAsync burns in pending marks before this runs.
        return await EditAsync(
            s =>
            {
                var bytes = s.CurrentBytes;
                foreach (var (page, indices) in byPage)
                {
                    bytes = PdfCommentService.Delete(bytes, page, indices);
                }
                s.ReplaceContent(bytes);
            },
            Loc.T("Lösche Kommentare…"));
    }

    public Task<bool> DeleteAllCommentsAsync()
    {
        SelectComment(null);
        // Always a full edit through EditAsync, even when the document has no comments. The busy
        // message stays in the status line while it runs.
        return EditAsync(s => s.ReplaceContent(PdfCommentService.DeleteAll(s.CurrentBytes)), Loc.T("Lösche Kommentare…"));
    }

    public Task<bool> FlattenAsync(IReadOnlyCollection<int> pages, bool includeFormFields)
    {
        SelectComment(null);
        // pages holds the page indices to flatten, and includeFormFields is passed straight
        // through. The whole document is re-rendered afterwards.
        return EditAsync(
            s =>
            s.ReplaceContent(PdfCommentService.Flatten(s.CurrentBytes, pages, includeFormFields)),
            Loc.T("Flache ab…"));
    }

    // ------------------------------------------------------------------
    // Text markieren (Abschnitt F)
    // ------------------------------------------------------------------
    private readonly Dictionary<int, IReadOnlyList<TextWord>> _wordCache = [];

    /// <summary>
    /// Extracts words lazily per page and caches them until RefreshCommentsAsync clears the cache.
    /// A failed extraction is stored as an empty list as well, so that page is not tried again
    /// until then. With no document open the result is empty and nothing is cached.
    /// </summary>
    public IReadOnlyList<TextWord> WordsOf(int pageIndex)
    {
        if (Session is null)
        {
            return [];
        }
        if (!_wordCache.TryGetValue(pageIndex, out var words))
        {
            try
            {
                words = new PdfTextService().GetWords(Session.CurrentBytes, pageIndex);
            }
            catch
            {
                words = [];
            }
            _wordCache[pageIndex] = words;
        }
        return words;
    }

    /// <summary>Wörter dieser Seite in einem Auswahlrahmen (PDF-Punkte).</summary>
    public IReadOnlyList<TextWord> WordsIn(int pageIndex, Rect area) =>
        [.. WordsOf(pageIndex).Where(w => area.Intersects(new Rect(w.X, w.Y, w.Width, w.Height)))];

    /// <summary>Markiert die Wörter, rundet sie zu Zeilen und legt sie sichtbar als Auswahl auf die Seite.</summary>
    public void SetTextSelection(PdfPageViewModel page, IReadOnlyList<TextWord> words)
    {
        // Every page is cleared first, so a text selection exists on one page at a time.
        foreach (var other in Pages)
        {
            other.TextSelection = [];
        }
        // Words are grouped into lines, and each line becomes one highlight rectangle.
        // SelectedText joins the line texts with the platform newline.
        var lines = PdfTextService.GroupIntoLines(words);
        page.TextSelection = [.. lines.Select(l => new Rect(l.X, l.Y, l.Width, l.Height))];
        SelectedText = string.Join(Environment.NewLine, lines.Select(l => l.Text));
        SelectionRedrawRequested?.Invoke();
    }

    /// <summary>Gewählter Text als Auswahl (für die Kopier-Funktion des Textmodus).</summary>
    public string SelectedText { get; private set; } = string.Empty;

    public void ClearTextSelection()
    {
        // Returns early when no text is selected, so no redraw is requested.
        if (SelectedText.Length == 0)
        {
            return;
        }
        foreach (var page in Pages)
        {
            page.TextSelection = [];
        }
        SelectedText = string.Empty;
        SelectionRedrawRequested?.Invoke();
    }

    public void SelectAllTextOnCurrentPage()
    {
        // The bounds check covers an empty document, where CurrentPageIndex is 0 but Pages holds
        // nothing.
        if (CurrentPageIndex >= 0 && CurrentPageIndex < Pages.Count)
        {
            SetTextSelection(Pages[CurrentPageIndex], WordsOf(CurrentPageIndex));
        }
    }
    /// <summary>
    /// Null until a document is shown, and assigned only in ShowSessionAsync. Most operations check
    /// it first.
    /// </summary>
    public PdfEditSession? Session { get; private set; }

    /// <summary>
    /// Pages and Thumbnails are filled together in RebuildPages and share each page's Bitmap, so
    /// their indices line up.
    /// </summary>
    public ObservableCollection<PdfPageViewModel> Pages { get; } = [];
    public ObservableCollection<PageThumbnail> Thumbnails { get; } = [];
    public ObservableCollection<OutlineEntry> Outline { get; } = [];

    /// <summary>Zum angegebenen Blatt scrollen (setzt die aktuelle Seite, ohne Scroll-Rückkopplung).</summary>
    public Action<int>? ScrollToPageRequested { get; set; }

    [ObservableProperty] private bool hasOutline;

    // Seitenleiste / Miniaturansichten                                           [ABSCHNITT 8]
    // ------------------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowThumbnails), nameof(ShowOutline), nameof(ShowAttachments), nameof(ShowSignatures), nameof(SidePanelOpen), nameof(ShowComments), nameof(SidePanelWidth))]
    private SidePanel sidePanel = SidePanel.Thumbnails;

    public bool ShowThumbnails => SidePanel == SidePanel.Thumbnails;
    public bool ShowAttachments => SidePanel == SidePanel.Attachments;
    /// <summary>
    /// False only for SidePanel.None.
    /// </summary>
    public bool SidePanelOpen => SidePanel != SidePanel.None;
    /// <summary>
    /// Comment, attachment and signature lists get the wider panel (280); thumbnails and bookmarks
    /// get 190.
    /// </summary>
    public double SidePanelWidth => SidePanel is SidePanel.Comments or SidePanel.Attachments or SidePanel.Signatures ? 280 : 190;

    /// <summary>Lesezeichen – an die Seitenleisten-Auswahl gekoppelt.</summary>
    public bool ShowOutline
    {
        get => SidePanel == SidePanel.Bookmarks;
        // Setting false does not close the side bar. It switches back to thumbnails.
        set => SidePanel = value ? SidePanel.Bookmarks : SidePanel.Thumbnails;
    }

    /// <summary>Seitenleisten-Bereich umschalten: gewählter Bereich → zu, sonst anzeigen.</summary>
    public void ToggleSidePanel(SidePanel panel) => SidePanel = SidePanel == panel ? SidePanel.None : panel;

    // Menüband
    // ------------------------------------------------------------------
    [ObservableProperty] private RibbonTab ribbonTab;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RibbonVisible))]
    private bool ribbonCollapsed;
    public bool RibbonVisible => !RibbonCollapsed;
    /// <summary>
    /// On-screen width of the current page in pixels. Example: 600 pt at zoom 1.5 gives 600 × 96 /
    /// 72 × 1.5 = 1200. It depends on CurrentPageIndex because pages can differ in size.
    /// </summary>
    public double PageWidth => CurrentPageSize().widthPt * PixelsPerPoint * ZoomFactor;

    // Suche                                                                       [ABSCHNITT 7]
    [ObservableProperty] private string? searchQuery;
    [ObservableProperty] private bool searchVisible;
    [ObservableProperty] private string? searchStatus;
    private List<TextMatch> _matches = [];
    /// <summary>
    /// -1 while no match is current; otherwise an index into _matches.
    /// </summary>
    private int _currentMatch = -1;

    /// <summary>Seiten mit markierten (angehakten) Miniaturen – Grundlage der Seiten bearbeiten-Leiste.</summary>
    public IReadOnlyList<int> SelectedPageIndices =>
        [.. Thumbnails.Where(t => t.IsSelected).Select(t => t.Number - 1).OrderBy(i => i)];


    // Annotationswerkzeug
    [ObservableProperty] private Color highlightColor = Avalonia.Media.Color.FromRgb(255, 224, 0);
    /// <summary>
    /// Every derived tool flag is raised again when this changes, and OnActiveToolChanged runs as
    /// well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AnnotateMode), nameof(IsDrawTool), nameof(IsRedactTool), nameof(IsCropTool), nameof(IsTextEditTool), nameof(IsLinkTool), nameof(IsHighlightTool), nameof(IsScreenshotTool))]
    private AnnotationTool activeTool = AnnotationTool.None;
    public bool IsRedactTool => ActiveTool == AnnotationTool.Redact;
    public bool IsCropTool => ActiveTool == AnnotationTool.Crop;
    public bool IsTextEditTool => ActiveTool == AnnotationTool.TextEdit;
    public bool IsLinkTool => ActiveTool == AnnotationTool.Link;
    /// <summary>
    /// True for drawing tools such as Pen, Marker or Highlight. False when no tool is active and
    /// for the redact, crop, text edit, link, screenshot and object tools.
    /// </summary>
    public bool IsDrawTool => AnnotateMode && !IsRedactTool && !IsCropTool && !IsTextEditTool && !IsLinkTool && !IsScreenshotTool && ActiveTool is not AnnotationTool.EditObject;
    public bool IsScreenshotTool => ActiveTool == AnnotationTool.Screenshot;
    public bool IsHighlightTool => ActiveTool is AnnotationTool.Marker or AnnotationTool.AreaHighlight or AnnotationTool.Highlight;
    [ObservableProperty] private Color inkColor = Colors.Red;

    /// <summary>Zeichenmodus: irgendein Werkzeug aktiv; Einschalten wählt den Stift.</summary>
    public bool AnnotateMode
    {
        get => ActiveTool != AnnotationTool.None;
        // Setting true replaces whatever tool is active with Pen, and setting false turns every
        // tool off.
        set => ActiveTool = value ? AnnotationTool.Pen : AnnotationTool.None;
    }
    /// <summary>
    /// A change also raises PageWidth and the zoom texts, and OnZoomFactorChanged notifies every
    /// page.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageWidth), nameof(ZoomPercent), nameof(ZoomText), nameof(ZoomSlider))]
    private double zoomFactor = 1.0;

    // Ansicht [ABSCHNITT 6]
    // ------------------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFitActual), nameof(IsFitPage), nameof(IsFitWidth), nameof(IsFitHeight))]
    private ZoomFit fit = ZoomFit.Width;

    public bool IsFitActual => Fit == ZoomFit.Actual;
    public bool IsFitPage => Fit == ZoomFit.Page;
    public bool IsFitWidth => Fit == ZoomFit.Width;
    public bool IsFitHeight => Fit == ZoomFit.Height;

    /// <summary>
    /// Example: a factor of 1.234 shows as 123.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(ZoomFactor * 100);

    /// <summary>Slider/Combo: jeder eingestellte Wert ist gültig (der Zoom setzt den Einpassungsmodus außer Kraft).</summary>
    public double ZoomSlider
    {
        get => ZoomPercent;
        set
        {
            // A value within one percent of the shown percentage is ignored, so writing back the
            // displayed value does not reach SetZoom, which would reset Fit to None. Example:
            // moving the slider from 100 to 150 calls SetZoom(1.5).
            if (Math.Abs(value - ZoomPercent) >= 1)
            {
                SetZoom(value / 100);
            }
        }
    }

    /// <summary>
    /// Bounds applied by both SetZoom and ApplyFit. They match the smallest and largest entries in
    /// ZoomPresets.
    /// </summary>
    public const double MinZoom = 0.1;
    public const double MaxZoom = 8.0;

    public string ZoomText => $"{ZoomPercent}%";

    /// <summary>
    /// Steps of ten percentage points. SetZoom rounds and clamps, so 7.95 + 0.10 ends at 8.0, and
    /// ZoomOut from 0.15 ends at 0.1.
    /// </summary>
    public void ZoomIn() => SetZoom(ZoomFactor + 0.10);

    public void ZoomOut() => SetZoom(ZoomFactor - 0.10);

    public void ZoomReset() => SetZoom(1.0);

    public void SetZoom(double factor)
    {
        // Manueller Zoom verlässt den Einpassungsmodus – sonst schaltet ZoomViewport direkt wieder zurück.
        Fit = ZoomFit.None;
        // Rounded to two decimals before clamping. Example: 1.23456 becomes 1.23, and 12 becomes
        // 8.0.
        ZoomFactor = Math.Clamp(Math.Round(factor, 2), MinZoom, MaxZoom);
    }

    /// <summary>Manueller Zoom (Prozent, auch mit Komma) – ungültige Eingabe wird verworfen.</summary>
    public bool TrySetZoomText(string? text)
    {
        // Strips any percent sign and parses with the current culture, so a decimal comma works
        // only where that culture uses one. Example: "150 %" gives 150 and zoom 1.5. Zero,
        // negative or unparsable text returns false and leaves the zoom as it is, and large values
        // are clamped to MaxZoom.
        if (!double.TryParse((text ?? string.Empty).Replace("%", string.Empty).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var percent) || percent <= 0)
        {
            return false;
        }
        SetZoom(percent / 100);
        return true;
    }

    private (double widthPt, double heightPt) CurrentPageSize()
    {
        // Falls back to PageSize.A4 when the index has no page, for example before a document is
        // loaded, so zoom calculations always get a size.
        return CurrentPageIndex >= 0 && CurrentPageIndex < Pages.Count
            ? (Pages[CurrentPageIndex].WidthPt, Pages[CurrentPageIndex].HeightPt)
            : PageSize.A4;
    }

    /// <summary>Passt den Zoom an einen festen Fit-Modus an (beim ersten Öffnen oder im View-Menü).</summary>
    public void ApplyFit(ZoomFit fit, double viewportWidth, double viewportHeight)
    {
        // Fit is stored before the early return, so the mode is kept even when the viewport is too
        // small to compute a zoom from.
        Fit = fit;
        if (fit == ZoomFit.None || viewportWidth <= 1 || viewportHeight <= 1)
        {
            return;
        }
        var (pageWidthPt, pageHeightPt) = CurrentPageSize();
        const double borderSpace = 56;
        // In double view two pages sit side by side, so the width to fit doubles while the height
        // stays one page.
        var docWidthPx = pageWidthPt * PixelsPerPoint * (IsDoubleView ? 2 : 1);                 // Panel zeigt zwei Blätter
        var docHeightPx = pageHeightPt * PixelsPerPoint;
        // Example: a 600 pt page is 800 px wide at 100 %. In a 1056 px wide viewport the width fit
        // is (1056 − 56) / 800 = 1.25.
        var zoomByWidth = (viewportWidth - borderSpace) / docWidthPx;
        var zoomByHeight = (viewportHeight - borderSpace) / docHeightPx;

        // Page, and any other mode reaching this point, takes the smaller ratio so the whole page
        // fits both ways.
        var target = fit switch
        {
            ZoomFit.Actual => 1.0,
            ZoomFit.Width => zoomByWidth,
            ZoomFit.Height => zoomByHeight,
            _ => Math.Min(zoomByWidth, zoomByHeight),
        };
        // Rounded to three decimals, finer than SetZoom's two, and clamped to the same range.
        // ZoomFactor is set directly, so Fit keeps the value set above.
        ZoomFactor = Math.Clamp(Math.Round(target, 3), MinZoom, MaxZoom);
    }

    // ------------------------------------------------------------------
    // Annotationen sammeln / Schwärzebereiche sammeln
    // ------------------------------------------------------------------

    /// <summary>Alle noch nicht ins Dokument geschriebenen Markierungen (ohne Schwärzungen, Zuschneide- und Bildschirmfotobereiche).</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<Annotation>> CollectAnnotations()
    {
        // Pages without pending marks are left out, so a count of zero means nothing is pending.
        // EditAsync, SaveAsync, SyncSessionState and CommitPendingAsync rely on that count.
        var result = new Dictionary<int, IReadOnlyList<Annotation>>();
        foreach (var page in Pages)
        {
            // Redact, crop and screenshot marks are excluded here; redactions go through
            // CollectRedactions and crop through FirstCropRect. The remaining marks are converted
            // with ToCore.
            var list = page.Annotations
                .Where(a => a.Kind is not (AnnotationKind.Redact or AnnotationKind.Crop or AnnotationKind.Screenshot))
                .Select(a => a.ToCore())
                .ToList();
            if (list.Count > 0)
            {
                result[page.Index] = list;
            }
        }
        return result;
    }

    /// <summary>Alle noch auszuführenden Schwärzebereiche – Rechtecke im PDF-Koordinatensystem.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<RedactionRect>> CollectRedactions()
    {
        var result = new Dictionary<int, IReadOnlyList<RedactionRect>>();
        foreach (var page in Pages)
        {
            // Only redaction marks with at least two points count, and rectangles of zero width or
            // height are dropped after conversion, so a click without dragging redacts nothing.
            var list = page.Annotations
                .Where(a => a.Kind == AnnotationKind.Redact && a.Points.Count >= 2)
                .Select(ToRedactionRect)
                .Where(r => r.Width > 0 && r.Height > 0)
                .ToList();
            if (list.Count > 0)
            {
                result[page.Index] = list;
            }
        }
        return result;
    }

    private static RedactionRect ToRedactionRect(AnnotationData data)
    {
        // The first and last points are opposite corners, in either order. Example: (100, 50) and
        // (40, 80) give x 40, y 50, width 60, height 30.
        var p0 = data.Points[0];
        var p1 = data.Points[^1];
        return new RedactionRect(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y));
    }

    // ------------------------------------------------------------------
    // Dokument, Datei-Aktionen, Status                    [ABSCHNITT 4]
    // ------------------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TabTitle))]
    private string? documentName;

    /// <summary>
    /// Falls back to a fixed title while no document name is set.
    /// </summary>
    public string TabTitle => !string.IsNullOrEmpty(DocumentName) ? DocumentName : "PeDeF";

    /// <summary>
    /// The full file path when the session has one, otherwise the tab title. SyncSessionState
    /// raises the change, since CurrentPath comes from the session.
    /// </summary>
    public string TabToolTip => CurrentPath ?? TabTitle;

    /// <summary>Aktiver Tab – markiert die sichtbare Seite im Reiter und die Reiterleiste.</summary>
    [ObservableProperty] private bool isActiveTab;


    /// <summary>Der beim Programmstart angelegte Tab.</summary>
    public bool IsStartTab { get; init; }

    /// <summary>
    /// Dokument wird geöffnet/erstellt – blockiert alle Aktionen.
    /// </summary>
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private bool hasDocument;
    /// <summary>
    /// These pass straight through to AppState. Notifications for HasRecentFiles and RememberRecent
    /// arrive through OnAppPropertyChanged, and the collection raises its own changes.
    /// </summary>
    public ObservableCollection<RecentItem> RecentFiles => App.RecentFiles;
    public bool HasRecentFiles => App.HasRecentFiles;
    public bool RememberRecent { get => App.RememberRecent; set => App.RememberRecent = value; }


    // ------------------------------------------------------------------
    // Lizenz – Demo-Modus: alles öffnen und ansehen, Speichern/Export nur freigeschaltet    [DEMO]
    // ------------------------------------------------------------------

    public LicenseInfo? License => App.License;
    /// <summary>
    /// The setter writes to the shared state, so it affects every tab.
    /// </summary>
    public bool IsLicensed { get => App.IsLicensed; set => App.IsLicensed = value; }
    public string LicenseStatus => App.LicenseStatus;

    /// <summary>Speichern/Exportieren nur mit Lizenz – sonst wird der Benutzer freundlich aufgehalten.</summary>
    public bool EnsureLicensedForOutput()
    {
        // SaveAsync checks this before doing any work. On failure a status error is set and false
        // returned.
        if (IsLicensed)
        {
            return true;
        }
        ReportError(Loc.T("Demo-Modus: Speichern und Exportieren sind erst mit einer Lizenz möglich."));
        return false;
    }

    /// <summary>Prüft den Lizenzschlüssel; bei Erfolg aktiv + Meldung mit dem Namen des Lizenznehmers.</summary>
    public bool ApplyLicense(string licenseKey)
    {
        // A rejected key yields null. No status message is set here in that case, so the caller
        // reports it.
        var info = App.ApplyLicense(licenseKey);
        if (info is null)
        {
            return false;
        }
        ReportInfo(Loc.F($"Lizenz aktiviert – danke, {info.Name}."));
        return true;
    }

    /// <summary>
    /// Null while no document is open or the session has no file path.
    /// </summary>
    public string? CurrentPath => Session?.FilePath;

    /// <summary>
    /// Eine PDF öffnen und anzeigen (Kommentare, Lesezeichen, Signaturen).
    /// </summary>
    public async Task<bool> LoadPdfAsync(string path, string? password = null, bool remember = true)
    {
        // Refuses to start while another load or edit runs. The finally block resets IsLoading on
        // every path.
        if (IsLoading)
        {
            return false;
        }
        IsLoading = true;
        ClearStatus();
        try
        {
            // Opening runs on the worker thread. A wrong password or an unreadable file throws
            // into the catch below before ShowSessionAsync, so the previous document stays shown.
            var session = await Task.Run(() => PdfEditSession.Open(path, password));
            await ShowSessionAsync(session);
            DocumentName = Path.GetFileName(path);
            // Documents opened with a password never enter the recent list, and remember false
            // skips it too.
            if (remember && !session.OpenedWithPassword)
            {
                App.AddRecent(path);
            }
            // Signatures are checked from the file on disk, which needs the CurrentPath set by
            // ShowSessionAsync.
            await RefreshSignaturesAsync();
            // The restriction notice takes precedence over the signature notice; at most one of
            // them is shown.
            if (session.IsRestricted)
            {
                ReportInfo(Loc.T("Dieses Dokument ist gegen Änderungen geschützt – es lässt sich ansehen, aber nicht bearbeiten."));
            }
            else if (HasSignatures)
            {
                ReportInfo(Loc.T("Dieses Dokument ist digital signiert. Jede Änderung macht die Signatur ungültig."));
            }
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Konnte nicht geöffnet werden: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Neues leeres Dokument in der in den Einstellungen gewählten Seitengröße.
    /// </summary>
    public async Task<bool> NewBlankAsync()
    {
        if (IsLoading)
        {
            return false;
        }
        IsLoading = true;
        ClearStatus();
        try
        {
            var (w, h) = BlankPageSize();
            var session = await Task.Run(() => PdfEditSession.CreateBlank(w, h));
            // ShowSessionAsync ends with SyncSessionState, which derives IsDirty from the session,
            // so the forced value below must come after it.
            await ShowSessionAsync(session);
            DocumentName = Loc.T("Neu") + ".pdf";
            IsDirty = true;                     // noch nicht gespeichert
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Konnte nicht erstellt werden: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Maße der gewählten Leerseite (Querformat vertauscht).</summary>
    public (double widthPt, double heightPt) BlankPageSize()
    {
        // Unknown or empty setting values fall back to A4. Landscape swaps the pair, so a (w, h)
        // size becomes (h, w).
        var (w, h) = App.Settings.BlankPageSize switch
        {
            "A3" => PageSize.A3,
            "Letter" => PageSize.Letter,
            "Legal" => PageSize.Legal,
            _ => PageSize.A4,
        };
        return App.Settings.BlankPageLandscape ? (h, w) : (w, h);
    }

    /// <summary>Anzeige von bereits gelesenen PDF-Bytes als neues, ungespeichertes Dokument.</summary>
    public async Task<bool> ShowImportedAsync(byte[] pdfBytes, string name)
    {
        if (IsLoading)
        {
            return false;
        }
        IsLoading = true;
        ClearStatus();
        try
        {
            // The bytes come from the caller already read. Unlike LoadPdfAsync, no recent entry is
            // added and no signature check runs.
            var session = await Task.Run(() => PdfEditSession.FromImportedBytes(pdfBytes));
            await ShowSessionAsync(session);
            DocumentName = name;
            IsDirty = true;                     // neues, noch ungespeichertes Dokument
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Konnte nicht geöffnet werden: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ShowSessionAsync(PdfEditSession session)
    {
        // Rendering happens before Session is assigned, so a render failure leaves the previous
        // session and pages untouched.
        var rendered = await RenderAllAsync(session);
        // Session must be set before RebuildPages, which reads the page sizes from it.
        Session = session;
        CurrentPageIndex = 0;
        // Einstellung Einfache/Fortlaufende/Zweizeilige Ansicht + Standardzoom je Tab
        ViewMode = System.Enum.TryParse<PageViewMode>(App.Settings.DefaultViewMode, out var vm) ? vm : PageViewMode.Continuous;
        // A "Fit" prefix in the setting is removed, so "FitWidth" becomes "Width"; unknown values
        // fall back to Width. Only the mode is set here, and ApplyFit turns a mode into a zoom
        // factor.
        Fit = System.Enum.TryParse<ZoomFit>(App.Settings.DefaultZoom.Replace("Fit", string.Empty), out var zf) ? zf : ZoomFit.Width;
        RebuildPages(rendered);
        OpenedWithPassword = session.OpenedWithPassword;
        IsRestricted = session.IsRestricted;
        HasDocument = true;
        SyncSessionState();
        // Old search results belong to the previous document, so they are cleared before comments
        // and the outline are loaded.
        ClearSearch();
        await RefreshCommentsAsync();
        await LoadOutlineAsync(session.CurrentBytes);
    }

    /// <summary>
    /// Lesezeichen bearbeiten: Fehler in der Statusanzeige melden, danach die Lesezeichen-Leiste einblenden.
    /// </summary>
    public async Task<bool> EditBookmarkAsync(Action<PdfEditSession> op)
    {
        if (Session is null)
        {
            return false;
        }
        try
        {
            // Only the state flags and the outline are refreshed afterwards; page images stay as
            // they are.
            var session = Session;
            await Task.Run(() => op(session));
            SyncSessionState();
            await LoadOutlineAsync(session.CurrentBytes);
            // Switches the side bar to bookmarks so the changed outline is visible.
            ShowOutline = true;
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Lesezeichen: {ex.Message}"));
            return false;
        }
    }

    public int IndexOfOutline(OutlineEntry entry) => Outline.IndexOf(entry);

    private async Task LoadOutlineAsync(byte[] bytes)
    {
        // Cleared first. On failure the list stays empty and HasOutline becomes false, so a broken
        // outline does not stop a document from showing.
        Outline.Clear();
        try
        {
            foreach (var item in await Task.Run(() => new PdfTextService().GetOutline(bytes)))
            {
                Outline.Add(new OutlineEntry(item.Title, item.PageIndex, item.Level));
            }
            HasOutline = Outline.Count > 0;
        }
        catch
        {
            HasOutline = false;
        }
    }

    // Abschnitt 4a [ABSCHNITT 4a]
    // ------------------------------------------------------------------

    /// <summary>Auf die angegebene Seite springen (0-basiert) – UI scrollt, ZurückVor-Verlauf.</summary>
    public void GoToPage(int pageIndex)
    {
        // Out-of-range targets are ignored. This is what makes GoPreviousPage do nothing on the
        // first page and GoLastPage do nothing on an empty document.
        if (pageIndex >= 0 && pageIndex < Pages.Count)
        {
            // Recorded before CurrentPageIndex changes, so the history receives the page being
            // left.
            RecordJump(CurrentPageIndex, pageIndex);
            CurrentPageIndex = pageIndex;
            // Asks the view to scroll there. SetCurrentPageFromScroll is the path in the other
            // direction.
            ScrollToPageRequested?.Invoke(pageIndex);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageLabel), nameof(PageNumberText), nameof(PageWidth))]
    private int currentPageIndex;

    /// <summary>Seitenzahl-Textfeld der Statusleiste (1-basiert).</summary>
    public string? PageNumberText => Pages.Count == 0 ? string.Empty : (CurrentPageIndex + 1).ToString();
    /// <summary>
    /// Pages is not watched here, so SyncSessionState raises this text explicitly.
    /// </summary>
    public string PageCountText => $"/ {Pages.Count}";

    /// <summary>Eingegebene Seitenzahl der Statusleiste (1-basiert) anspringen.</summary>
    public bool TryGoToPageText(string? text)
    {
        // Accepts 1 to Pages.Count. "0", numbers beyond the count and non-numbers return false.
        // Example: "3" goes to index 2.
        if (!int.TryParse(text?.Trim(), out var page) || page < 1 || page > Pages.Count)
        {
            return false;
        }
        GoToPage(page - 1);
        return true;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsContinuousView), nameof(IsSingleView), nameof(IsDoubleView))]
    private PageViewMode viewMode = PageViewMode.Continuous;
    public bool IsContinuousView => ViewMode == PageViewMode.Continuous;
    public bool IsSingleView => ViewMode == PageViewMode.Single;
    public bool IsDoubleView => ViewMode == PageViewMode.Double;

    /// <summary>Seitenzahl-Anzeige (1-basiert)  [ABSCHNITT 4a]</summary>
    public string PageLabel => Pages.Count == 0 ? string.Empty : $"{CurrentPageIndex + 1} / {Pages.Count}";

    // ------------------------------------------------------------------
    // [ABSCHNITT 4a]
    // ------------------------------------------------------------------

    /// <summary>Vom Scrollen gesetzte Position (ohne Eintrag im Zurück/Vor-Verlauf).</summary>
    public void SetCurrentPageFromScroll(int pageIndex)
    {
        // Records no history jump and requests no scroll, so updating the position while the user
        // scrolls does not feed back into scrolling.
        if (pageIndex >= 0 && pageIndex < Pages.Count)
        {
            CurrentPageIndex = pageIndex;
        }
    }

    public void GoFirstPage() => GoToPage(0);

    public void GoLastPage() => GoToPage(Pages.Count - 1);

    public void GoPreviousPage() => GoToPage(CurrentPageIndex - 1);

    public void GoNextPage() => GoToPage(CurrentPageIndex + 1);

    // ------------------------------------------------------------------
    // Suche (Abschnitt 7)      Verlauf je Tab
    // ------------------------------------------------------------------

    public async Task RunSearchAsync()
    {
        if (Session is null)
        {
            return;
        }
        var query = SearchQuery;
        // A blank query clears the results instead of searching.
        if (string.IsNullOrWhiteSpace(query))
        {
            ClearSearch();
            return;
        }
        try
        {
            var session = Session;
            var matches = await Task.Run(() => new PdfTextService().Search(session.CurrentBytes, query));
            _matches = [.. matches];
            // Resets to no current match. PaintHighlights then removes the previous highlights
            // even when nothing is found.
            _currentMatch = -1;
            PaintHighlights();
            if (_matches.Count == 0)
            {
                SearchStatus = Loc.T("Nichts gefunden");
                return;
            }
            // Selects the first match, which also jumps to its page.
            MoveMatch(0);
        }
        catch (Exception ex)
        {
            // Search errors appear only in SearchStatus, not in the tab's status line.
            SearchStatus = Loc.F($"Suche fehlgeschlagen: {ex.Message}");
        }
    }

    public void NextMatch()
    {
        if (_matches.Count > 0)
        {
            // Wraps around: with three matches, moving on from the third selects the first.
            MoveMatch((_currentMatch + 1) % _matches.Count);
        }
    }

    public void PreviousMatch()
    {
        if (_matches.Count > 0)
        {
            // Adding Count keeps the value non-negative, so moving back from the first of three
            // matches selects the third.
            MoveMatch((_currentMatch - 1 + _matches.Count) % _matches.Count);
        }
    }

    /// <summary>
    /// The status shows the 1-based position, for example "2 von 5" through Loc.F. GoToPage records
    /// a history entry when the match is more than one page away.
    /// </summary>
    private void MoveMatch(int index)
    {
        _currentMatch = index;
        SearchStatus = Loc.F($"{index + 1} von {_matches.Count}");
        PaintHighlights();
        GoToPage(_matches[index].PageIndex);
    }

    /// <summary>Treffer als Markierungsebene auf die Seiten legen (aktueller Treffer orange).</summary>
    private void PaintHighlights()
    {
        // All highlights are rebuilt on each move, so the previously current match returns to the
        // normal colour.
        foreach (var page in Pages)
        {
            page.SearchHighlights.Clear();
        }
        for (var i = 0; i < _matches.Count; i++)
        {
            var m = _matches[i];
            // Matches whose page index falls outside Pages are skipped.
            if (m.PageIndex < 0 || m.PageIndex >= Pages.Count)
            {
                continue;
            }
            var current = i == _currentMatch;
            var data = new AnnotationData
            {
                Kind = AnnotationKind.Highlight,
                Color = current ? Avalonia.Media.Color.FromRgb(255, 140, 0) : Avalonia.Media.Color.FromRgb(255, 224, 0),
                Opacity = 0.45,
            };
            // Stored as two opposite corners, the same form that redaction and crop marks use with
            // their first and last point.
            data.Points.Add(new Avalonia.Point(m.X, m.Y));
            data.Points.Add(new Avalonia.Point(m.X + m.Width, m.Y + m.Height));
            Pages[m.PageIndex].SearchHighlights.Add(data);
        }
    }

    public void ClearSearch()
    {
        _matches = [];
        _currentMatch = -1;
        SearchStatus = null;
        foreach (var page in Pages)
        {
            page.SearchHighlights.Clear();
        }
    }

    // ------------------------------------------------------------------
    // Bearbeiten der Sitzung
    // ------------------------------------------------------------------

    /// <summary>
    /// Ändert die Sitzung – vorher werden offene Markierungen und Schwärzungen übernommen,
    /// danach alle Seiten neu gerendert.
    /// </summary>
    public async Task<bool> EditAsync(Action<PdfEditSession> operation, string? busyMessage = null)
    {
        // The same guard as EditPageAsync, minus the page check.
        if (Session is null || IsLoading || !EnsureEditable())
        {
            return false;
        }
        // Noch nicht übernommene Markierungen synchron einsammeln
        var annotations = CollectAnnotations();
        var redactions = CollectRedactions();

        IsLoading = true;
        // The busy message is a normal info message and stays until the next status change.
        if (busyMessage != null)
        {
            ReportInfo(busyMessage);
        }
        try
        {
            var session = Session;
            // Pending marks are written first, and the operation then works on those bytes, both
            // on the same worker thread.
            await Task.Run(() =>
            {
                ApplyPending(session, annotations, redactions);
                operation(session);
            });
            var rendered = await RenderAllAsync(session);
            // RebuildPages creates new page view models, so the marks just burned in no longer
            // exist as overlays and are not written again by a later edit or save.
            RebuildPages(rendered);
            SyncSessionState();
            await RefreshCommentsAsync();
            await LoadOutlineAsync(session.CurrentBytes);
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Aktion fehlgeschlagen: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>PDF-Zeile an einem Klickpunkt der Textansicht.</summary>
    public TextLine? FindTextLine(int pageIndex, double x, double y) =>
        Session is null ? null : new PdfTextService().FindLineAt(Session.CurrentBytes, pageIndex, x, y);

    /// <summary>Zeile neu schreiben (Hintergrundrechteck + neuer Text).</summary>
    public Task<bool> ApplyTextEditAsync(int pageIndex, TextLine line, string newText, string backgroundHex) =>
        EditAsync(
            s =>
        {
            // A single edit mark covers the line's box with the background colour and writes the
            // new text in black at the line's font size.
            var edits = new Dictionary<int, IReadOnlyList<TextEditMark>>
            {
                [pageIndex] = [new TextEditMark(line.X, line.Y, line.Width, line.Height, newText, line.FontSize, "#000000", backgroundHex)],
            };
            var bytes = new PdfTextEditService().ApplyTextEdits(s.CurrentBytes, edits);
            s.ReplaceContent(bytes);
        }, Loc.T("Bearbeite Text…"));

    /// <summary>
    /// Noch nicht übernommene Markierungen und Schwärzungen ins Dokument schreiben.
    /// </summary>
    private static void ApplyPending(
        PdfEditSession session,
        IReadOnlyDictionary<int, IReadOnlyList<Annotation>> annotations,
        IReadOnlyDictionary<int, IReadOnlyList<RedactionRect>> redactions)
    {
        // Annotations are burned in first and redactions second, so the redaction step works on
        // bytes that already contain the burned-in marks. The session gets new content only when
        // at least one of the two ran.
        var bytes = session.CurrentBytes;
        var changed = false;
        if (annotations.Count > 0)
        {
            bytes = new PdfAnnotationService().BurnAnnotations(bytes, annotations);
            changed = true;
        }
        if (redactions.Count > 0)
        {
            bytes = new PdfRedactionService().ApplyRedactions(bytes, redactions, 200);
            changed = true;
        }
        if (changed)
        {
            session.ReplaceContent(bytes);
        }
    }

    /// <summary>Letzten Bearbeitungsschritt rückgängig machen [ABSCHNITT 5a]</summary>
    public Task UndoAsync() => StepHistoryAsync(s => s.Undo());

    public Task RedoAsync() => StepHistoryAsync(s => s.Redo());

    /// <summary>
    /// The undo or redo step runs on the calling thread. Rendering and reloading follow the same
    /// full refresh as EditAsync, without ApplyPending.
    /// </summary>
    private async Task StepHistoryAsync(Action<PdfEditSession> step)
    {
        if (Session is null || IsLoading)
        {
            return;
        }
        IsLoading = true;
        try
        {
            var session = Session;
            step(session);
            RebuildPages(await RenderAllAsync(session));
            SyncSessionState();
            await RefreshCommentsAsync();
            await LoadOutlineAsync(session.CurrentBytes);
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Rückgängig/Wiederholen fehlgeschlagen: {ex.Message}"));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Speichern: offene Markierungen/Schwärzebereiche werden vorher ins Dokument geschrieben.
    /// </summary>
    public async Task<bool> SaveAsync(string path)
    {
        if (Session is null)
        {
            return false;
        }
        // Checks run in order: document, license, then editability. The last two post their own
        // status messages.
        if (!EnsureLicensedForOutput())
        {
            return false;
        }
        if (!EnsureEditable())
        {
            return false;
        }
        var annotations = CollectAnnotations();
        var redactions = CollectRedactions();
        // Decides whether the pages are rebuilt after saving. Only when marks were written do the
        // overlays need replacing with the saved rendering.
        var hadMarks = annotations.Count > 0 || redactions.Count > 0;
        IsLoading = true;
        try
        {
            var session = Session;
            await Task.Run(() =>
            {
                ApplyPending(session, annotations, redactions);
                // Pending marks and saving run together on the worker, so the saved file contains
                // the marks.
                session.Save(path);
            });
            DocumentName = Path.GetFileName(path);
            if (hadMarks)
            {
                RebuildPages(await RenderAllAsync(session));
            }
            SyncSessionState();  // Änderungszustand VOR dem Löschen der Sicherung – sonst bleibt „Speichern" tot
            App.Recovery.Remove(RecoveryId);   // das Dokument ist jetzt abgesichert
            // Signatures are read again from the file just written.
            await RefreshSignaturesAsync();
            ReportInfo(Loc.F($"Gespeichert: {Path.GetFileName(path)}"));
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Speichern fehlgeschlagen: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Markierungen ins Dokument schreiben (für Drucken/Exportieren ohne Überraschung).
    /// </summary>
    public async Task<bool> CommitPendingAsync(bool forPrint = false)
    {
        // forPrint selects which permission EnsureAllowed checks: printing, or copying and
        // exporting.
        if (Session is null || !EnsureAllowed(forPrint))
        {
            return false;
        }
        // With nothing pending this returns true without an edit or a re-render.
        if (CollectAnnotations().Count == 0 && CollectRedactions().Count == 0)
        {
            return true;
        }
        // An empty operation is enough, because EditAsync burns in the pending marks and
        // re-renders.
        return await EditAsync(_ => { }, Loc.T("Übernehme Markierungen…"));
    }

    /// <summary>Alles Markierte sicher schwärzen: der Inhalt unter den Bereichen wird entfernt.</summary>
    public async Task<bool> ApplyRedactionsAsync()
    {
        if (Session is null)
        {
            return false;
        }
        if (CollectRedactions().Count == 0)
        {
            ReportError(Loc.T("Keine Bereiche zum Schwärzen markiert."));
            return false;
        }
        // The empty operation makes EditAsync apply the pending redactions, together with any
        // other pending marks.
        var done = await EditAsync(_ => { }, Loc.T("Schwärze Bereiche…"));
        if (done)
        {
            ReportInfo(Loc.T("Bereiche sicher geschwärzt – der Inhalt darunter wurde entfernt."));
        }
        return done;
    }

    /// <summary>Alle Seiten auf den markierten Bereich zuschneiden.</summary>
    public async Task<bool> ApplyCropAsync()
    {
        if (Session is null)
        {
            return false;
        }
        var rect = FirstCropRect();
        if (rect is null)
        {
            ReportError(Loc.T("Kein Zuschneide-Bereich markiert."));
            return false;
        }
        var (x, y, w, h) = rect.Value;
        // Every page is cropped to the one rectangle, passed as the corners (x, y) and (x + w, y +
        // h). Example: x 10, y 20, w 100, h 50 gives 10, 20, 110, 70.
        var pages = Enumerable.Range(0, Pages.Count).ToList();
        var done = await EditAsync(s => s.CropPages(pages, x, y, x + w, y + h), Loc.T("Schneide zu…"));
        if (done)
        {
            ReportInfo(Loc.T("Seiten zugeschnitten (nur die Ansicht – sensible Ränder mit „Schwärzen“ entfernen)."));
        }
        return done;
    }

    /// <summary>
    /// Returns the first crop mark, by page order and then drawing order, that is larger than 0.01
    /// in both directions. Later crop marks are ignored.
    /// </summary>
    private (double x, double y, double w, double h)? FirstCropRect()
    {
        foreach (var page in Pages)
        {
            foreach (var a in page.Annotations)
            {
                if (a.Kind == AnnotationKind.Crop && a.Points.Count >= 2)
                {
                    var p0 = a.Points[0];
                    var p1 = a.Points[^1];
                    var x = Math.Min(p0.X, p1.X);
                    var y = Math.Min(p0.Y, p1.Y);
                    var w = Math.Abs(p1.X - p0.X);
                    var h = Math.Abs(p1.Y - p0.Y);
                    if (w > 0.01 && h > 0.01)
                    {
                        return (x, y, w, h);
                    }
                }
            }
        }
        return null;
    }

    private void SyncSessionState()
    {
        if (Session is null)
        {
            return;
        }
        // Also counts as dirty while marks are pending in the views, even if the session itself
        // has no changes yet.
        IsDirty = Session.IsDirty || CollectAnnotations().Count > 0 || CollectRedactions().Count > 0;
        CanUndo = Session.CanUndo;
        CanRedo = Session.CanRedo;
        OpenedWithPassword = Session.OpenedWithPassword;
        IsRestricted = Session.IsRestricted;
        // Clamps the current page after pages were removed. Example: index 9 with 5 pages left
        // becomes 4, and with no pages it becomes 0.
        if (CurrentPageIndex >= Pages.Count)
        {
            CurrentPageIndex = Math.Max(0, Pages.Count - 1);
        }
        // These texts are computed from Pages and the session, which raise nothing on this object,
        // so they are raised here.
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(PageNumberText));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(TabToolTip));
    }

    /// <summary>Fehlermeldung in der Statusanzeige dieses Tabs.</summary>
    public void ReportError(string message)
    {
        StatusMessage = message;
        StatusIsError = true;
    }

    /// <summary>
    /// Like ReportError, but marks the message as information. Each call replaces the previous
    /// message.
    /// </summary>
    public void ReportInfo(string message)
    {
        StatusMessage = message;
        StatusIsError = false;
    }

    private void ClearStatus()
    {
        StatusMessage = null;
        StatusIsError = false;
    }

    /// <summary>
    /// Neu gerenderte Seitenbilder anzeigen; die alten Bilder werden danach im Hintergrund freigegeben.
    /// </summary>
    private void RebuildPages(IReadOnlyList<byte[]> rendered)
    {
        // ClearPages empties both collections first, so the new pages are added from index 0.
        ClearPages();
        // A page without a size entry falls back to A4. With no session the list is empty, so
        // every page gets A4.
        var sizes = Session?.PageSizes() ?? Array.Empty<(double, double)>();
        for (var i = 0; i < rendered.Count; i++)
        {
            // One bitmap per page, shared by the page and its thumbnail. Thumbnails are numbered
            // from 1.
            var image = ToBitmap(rendered[i]);
            var (widthPt, heightPt) = i < sizes.Count ? sizes[i] : PageSize.A4;
            Pages.Add(new PdfPageViewModel(this, i, image, widthPt, heightPt));
            Thumbnails.Add(new PageThumbnail(i + 1, image));
        }
        // The new page objects hold no highlights, so the search state is dropped with them.
        _matches = [];
        _currentMatch = -1;
        SearchStatus = null;
        // Single view shows one page model, which the window takes anew from the rebuilt list.
        OnPropertyChanged(nameof(Pages));
    }

    /// <summary>
    /// Decodes rendered image bytes into an Avalonia bitmap. The memory stream is disposed when the
    /// method returns.
    /// </summary>
    private static Bitmap ToBitmap(byte[] png)
    {
        using var stream = new MemoryStream(png);
        return new Bitmap(stream);
    }

    private void ClearPages()
    {
        // The bitmaps are collected before clearing. Thumbnails share the same instances, so they
        // need no separate list.
        var old = Pages.Select(p => p.Image).ToList();
        Pages.Clear();
        Thumbnails.Clear();
        if (old.Count > 0)
        {
            // Disposed at Background priority, after UI work queued at higher priority, in the
            // same way as the single bitmap in EditPageAsync.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () =>
                {
                    foreach (var bitmap in old)
                    {
                        bitmap.Dispose();
                    }
                },
                Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    // ------------------------------------------------------------------
    // Formularfelder ausfüllen                                    [ABSCHNITT 10]
    // ------------------------------------------------------------------
    [ObservableProperty] private bool hasFormFields;
    /// <summary>
    /// Field definitions from the last RefreshDocumentPartsAsync, looked up by FormFieldOf.
    /// </summary>
    private IReadOnlyList<FormField> _formFields = Array.Empty<FormField>();

    /// <summary>Hervorhebung der Formularfelder (Einstellung, wird gespeichert).</summary>
    public bool HighlightFormFields
    {
        get => App.Settings.HighlightFormFields;
        set
        {
            if (App.Settings.HighlightFormFields == value)
            {
                return;
            }
            // Written to the shared settings and saved at once. This tab raises the change itself,
            // and the redraw request shows the result immediately.
            App.Settings.HighlightFormFields = value;
            App.SaveSettings();
            OnPropertyChanged(nameof(HighlightFormFields));
            SelectionRedrawRequested?.Invoke();        // Hervorhebung sofort neu zeichnen
        }
    }
    [ObservableProperty] private bool hasAttachments;
    public ObservableCollection<AttachmentInfo> Attachments { get; } = [];

    /// <summary>
    /// Formularfelder, Links und Anhänge neu einlesen (nach Laden, Bearbeiten, Speichern).
    /// </summary>
    private async Task RefreshDocumentPartsAsync()
    {
        IReadOnlyList<FormArea> areas = Array.Empty<FormArea>();
        IReadOnlyList<LinkInfo> links = Array.Empty<LinkInfo>();
        IReadOnlyList<AttachmentInfo> attachments = Array.Empty<AttachmentInfo>();
        _formFields = Array.Empty<FormField>();
        // The four reads run in one worker call, each wrapped in Try, so a broken part yields an
        // empty list for that part only. With no session every part stays empty.
        if (Session is { } session)
        {
            var bytes = session.CurrentBytes;
            (areas, _formFields, links, attachments) = await Task.Run(() => (
                Try(() => PdfFormService.ReadAreas(bytes)), Try(() => PdfFormService.ReadFields(bytes)),
                Try(() => PdfLinkService.List(bytes)), Try(() => PdfAttachmentService.List(bytes))));
        }
        // Form areas and links are split by page index, so each page draws only its own.
        foreach (var page in Pages)
        {
            page.FormAreas = [.. areas.Where(a => a.PageIndex == page.Index)];
            page.Links = [.. links.Where(l => l.PageIndex == page.Index)];
        }
        HasFormFields = areas.Count > 0;
        // Image objects are refreshed here as well, which loads them only while the object tool is
        // active.
        await RefreshObjectsAsync();
        Attachments.Clear();
        foreach (var attachment in attachments)
        {
            Attachments.Add(attachment);
        }
        HasAttachments = attachments.Count > 0;
        SelectionRedrawRequested?.Invoke();
    }

    /// <summary>
    /// Any exception from the reader becomes an empty list, so one damaged part does not keep the
    /// others from loading.
    /// </summary>
    private static IReadOnlyList<T> Try<T>(Func<IReadOnlyList<T>> read)
    {
        try
        {
            return read();
        }
        catch
        {
            // Beschädigte Stellen aus fremden PDFs dürfen die Ansicht nicht verhindern
            return [];
        }
    }

    /// <summary>Hyperlink-Bereiche anlegen, ändern und entfernen.</summary>
    public Task<bool> AddLinkAsync(int pageIndex, LinkRect link) =>
        EditPageAsync(pageIndex, s =>
            s.ReplaceContent(PdfLinkService.AddLinks(s.CurrentBytes, new Dictionary<int, IReadOnlyList<LinkRect>>
            {
                [pageIndex] = [link],
            })));

    /// <summary>
    /// PageIndex and Index identify the link, and only its page is re-rendered.
    /// </summary>
    public Task<bool> SetLinkTargetAsync(LinkInfo link, string target) =>
        EditPageAsync(link.PageIndex, s =>
            s.ReplaceContent(PdfLinkService.SetTarget(s.CurrentBytes, link.PageIndex, link.Index, target)));

    public Task<bool> RemoveLinkAsync(LinkInfo link) =>
        EditPageAsync(link.PageIndex, s =>
            s.ReplaceContent(PdfLinkService.Remove(s.CurrentBytes, link.PageIndex, link.Index)));

    /// <summary>
    /// Attachments do not change how pages look, so these edits use EditPartsAsync and render
    /// nothing.
    /// </summary>
    public Task<bool> DescribeAttachmentAsync(AttachmentInfo attachment, string description) =>
        EditPartsAsync(s =>
            s.ReplaceContent(PdfAttachmentService.SetDescription(s.CurrentBytes, attachment.Index, description)));

    public Task<bool> DeleteAttachmentAsync(AttachmentInfo attachment) =>
        EditPartsAsync(s => s.ReplaceContent(PdfAttachmentService.Delete(s.CurrentBytes, attachment.Index)));

    public Task<bool> AddAttachmentAsync(string name, byte[] content) =>
        EditPartsAsync(s => s.EmbedAttachment(name, content));

    /// <summary>
    /// Reads from the current in-memory bytes, so unsaved changes are included. Returns null with
    /// no document open.
    /// </summary>
    public byte[]? ExtractAttachment(AttachmentInfo attachment) =>
        Session is null ? null : PdfAttachmentService.Extract(Session.CurrentBytes, attachment.Index);

    /// <summary>
    /// For edits that leave the page images as they are: no rendering and no comment reload, only
    /// the state flags and the document parts are refreshed.
    /// </summary>
    private async Task<bool> EditPartsAsync(Action<PdfEditSession> operation)
    {
        if (Session is null || IsLoading || !EnsureEditable())
        {
            return false;
        }
        IsLoading = true;
        try
        {
            var session = Session;
            await Task.Run(() => operation(session));
            SyncSessionState();             // Dirty setzen
            await RefreshDocumentPartsAsync();
            return true;
        }
        catch (Exception ex)
        {
            ReportError(Loc.F($"Aktion fehlgeschlagen: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Felddefinition zum Namen (Auswahllisten-Ausklappung)  [ABSCHNITT 10]</summary>
    public FormField? FormFieldOf(string name) => _formFields.FirstOrDefault(f => f.Name == name);

    /// <summary>
    /// Text fields and check boxes both go through FillForm, with the other dictionary left empty.
    /// Only the field's page is re-rendered.
    /// </summary>
    public Task<bool> SetFormTextAsync(FormArea area, string text) =>
        EditPageAsync(
            area.PageIndex,
            s => s.FillForm(
                new Dictionary<string, string> { [area.FieldName] = text },
                new Dictionary<string, bool>()));

    public Task<bool> SetFormCheckAsync(FormArea area, bool on) =>
        EditPageAsync(
            area.PageIndex,
            s => s.FillForm(
                new Dictionary<string, string>(),
                new Dictionary<string, bool> { [area.FieldName] = on }));

    /// <summary>
    /// Choice fields use their own session call with the selected value.
    /// </summary>
    public Task<bool> SetFormChoiceAsync(FormArea area, string value) =>
        EditPageAsync(
            area.PageIndex,
            s => s.SetFormChoice(area.FieldName, value));

    // ------------------------------------------------------------------
    // Bilder verschieben und löschen                         [ABSCHNITT 11]
    // ------------------------------------------------------------------

    /// <summary>Ausgewähltes Bild-Objekt  [ABSCHNITT 11]</summary>
    public PageObject? SelectedObject { get; private set; }

    /// <summary>
    /// Null clears the selection. The redraw request updates the selection frame on the page.
    /// </summary>
    public void SelectObject(PageObject? obj)
    {
        SelectedObject = obj;
        SelectionRedrawRequested?.Invoke();
    }

    /// <summary>Bilder neu einlesen – nur solange das Objekt-Werkzeug aktiv ist.</summary>
    public async Task RefreshObjectsAsync()
    {
        // Outside the object tool every page gets an empty list, so no image can be picked. The
        // selection is cleared either way.
        IReadOnlyList<PageObject> objects = Array.Empty<PageObject>();
        if (ActiveTool == AnnotationTool.EditObject && Session is { } session)
        {
            var bytes = session.CurrentBytes;
            objects = await Task.Run(() => Try(() => PdfObjectService.ListImages(bytes)));
        }
        foreach (var page in Pages)
        {
            page.Objects = [.. objects.Where(o => o.PageIndex == page.Index)];
        }
        SelectObject(null);
    }

    /// <summary>
    /// bounds gives the new position and size in the same coordinate values as the image's object.
    /// </summary>
    public Task<bool> MoveObjectAsync(PageObject obj, Rect bounds) =>
        EditPageAsync(obj.PageIndex, s =>
            s.ReplaceContent(PdfObjectService.MoveImage(s.CurrentBytes, obj.PageIndex, obj.Index, bounds.X, bounds.Y, bounds.Width, bounds.Height)));

    public Task<bool> DeleteObjectAsync(PageObject obj) =>
        EditPageAsync(obj.PageIndex, s =>
            s.ReplaceContent(PdfObjectService.DeleteImage(s.CurrentBytes, obj.PageIndex, obj.Index)));

    // ------------------------------------------------------------------
    // Digitale Signaturen                                        [ABSCHNITT 12]
    // ------------------------------------------------------------------
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SignaturesStale))] private bool hasSignatures;
    public ObservableCollection<SignatureItem> Signatures { get; } = [];

    /// <summary>Signaturen sind veraltet, wenn das Dokument nach dem Unterschreiben noch verändert wurde.</summary>
    public bool SignaturesStale => HasSignatures && IsDirty;

    public bool ShowSignatures => SidePanel == SidePanel.Signatures;

    /// <summary>Signaturen der gespeicherten Datei prüfen.</summary>
    public async Task RefreshSignaturesAsync()
    {
        // Reads the saved file from disk rather than the in-memory bytes, so unsaved edits do not
        // change the result. SaveAsync calls it again after writing.
        Signatures.Clear();
        if (CurrentPath is { } path && File.Exists(path))
        {
            try
            {
                var checks = await Task.Run(() => PdfSignatureVerifier.Verify(File.ReadAllBytes(path)));
                foreach (var check in checks)
                {
                    Signatures.Add(new SignatureItem(check));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        HasSignatures = Signatures.Count > 0;
    }

    /// <summary>Dokument ist gegen Änderungen geschützt.</summary>
    [ObservableProperty] private bool isRestricted;

    public bool EnsureEditable()
    {
        // Passes when there is no session or it is not restricted. Otherwise it posts the unlock
        // hint and returns false.
        if (Session is not { IsRestricted: true })
        {
            return true;
        }
        ReportError(Loc.T("Dieses Dokument ist gegen Änderungen geschützt. Über Schützen → „Passwort“ mit dem Berechtigungspasswort freischalten."));
        return false;
    }

    private bool EnsureAllowed(bool forPrint)
    {
        // Passes for an absent or unrestricted session. A restricted session passes only if the
        // permission chosen by forPrint, Print or Copy, is granted.
        if (Session is not { IsRestricted: true } session || (forPrint ? session.Permissions.Print : session.Permissions.Copy))
        {
            return true;
        }
        ReportError(forPrint
            ? Loc.T("Der Urheber hat das Drucken dieses Dokuments nicht erlaubt.")
            : Loc.T("Der Urheber hat das Kopieren und Exportieren dieses Dokuments nicht erlaubt."));
        return false;
    }

    /// <summary>Kopier-/Export-Erlaubnis des Dokuments.</summary>
    public bool CanCopyContent => EnsureAllowed(false);

    /// <summary>Berechtigungspasswort  [ABSCHNITT 0.7]</summary>
    public async Task<bool> UnlockAsync(string permissionsPassword)
    {
        var session = Session;
        // Works only on a restricted session. It is captured first, so the worker and the render
        // use the same one.
        if (session is not { IsRestricted: true } || IsLoading)
        {
            return false;
        }
        IsLoading = true;
        try
        {
            await Task.Run(() => session.Unlock(permissionsPassword));
            // After unlocking, pages, flags and comments are refreshed like after an edit.
            RebuildPages(await RenderAllAsync(session));
            SyncSessionState();
            await RefreshCommentsAsync();
            return true;
        }
        catch (Exception ex)
        {
            // UnauthorizedAccessException messages are shown as they are; other errors get a
            // localized prefix.
            ReportError(ex is UnauthorizedAccessException ? ex.Message : Loc.F($"Freischalten fehlgeschlagen: {ex.Message}"));
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Schutz setzen/aufheben (wirkt beim nächsten Speichern).</summary>
    public bool SetProtection(PdfProtection protection)
    {
        if (Session is null || !EnsureEditable())
        {
            return false;
        }
        // Runs synchronously and only records the setting in the session. SyncSessionState then
        // updates the flags.
        Session.SetProtection(protection);
        SyncSessionState();
        return true;
    }

    /// <summary>
    /// A new 32-digit hexadecimal GUID per instance. AdoptRecovered replaces it with the recovered
    /// entry's id, so a later save removes that entry.
    /// </summary>
    public string RecoveryId { get; private set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Ungespeicherte Änderungen automatisch in den Wiederherstellen-Ordner sichern.
    /// </summary>
    public async Task AutoSaveAsync()
    {
        // Skipped without a license or document, for restricted documents, when the open password
        // is not known, when nothing is dirty, and while another operation runs.
        if (!IsLicensed || Session is not { } session || session.IsRestricted || session.OpenPasswordUnknown || !IsDirty || IsLoading)
        {
            return;
        }
        // Uses the document name or a default name, the session's original path and a UTC time
        // stamp.
        var entry = new RecoveryEntry(RecoveryId, DocumentName ?? "Dokument.pdf", session.FilePath, DateTime.UtcNow);
        try
        {
            // SaveCopy is handed to Recovery.Save as a delegate and runs inside the worker call.
            await Task.Run(() => App.Recovery.Save(entry, session.SaveCopy));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Sicherung ist Beiwerk – ein Fehler dabei darf das Arbeiten nicht mit einem Fehlerdialog unterbrechen.
        }
    }

    /// <summary>
    /// Gesicherte Fassung verwerfen (nach dem Speichern/Ignorieren).
    /// </summary>
    public void DiscardRecovery() => App.Recovery.Remove(RecoveryId);

    /// <summary>Wiederhergestellte Sicherung als aktuelles Dokument übernehmen.</summary>
    public void AdoptRecovered(RecoveryEntry entry)
    {
        if (Session is null)
        {
            return;
        }
        // The session is pointed at the recovered entry's original path, so a later save can go
        // back there.
        Session.Rebase(entry.OriginalPath);
        RecoveryId = entry.Id;
        DocumentName = entry.Name;
        SyncSessionState();
        // CurrentPath is computed from the session, so its change is raised explicitly after
        // Rebase.
        OnPropertyChanged(nameof(CurrentPath));
        ReportInfo(Loc.T("Wiederhergestellt aus der automatischen Sicherung – bitte speichern."));
    }

    // ------------------------------------------------------------------
    // Ansicht
    // ------------------------------------------------------------------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageViewVisible))]
    private bool pageGridVisible;

    /// <summary>
    /// The page view and the page grid exclude each other.
    /// </summary>
    public bool PageViewVisible => !PageGridVisible;

    [ObservableProperty] private double gridThumbWidth = 180;

    // Zurück/Vor-Navigation durch die Seiten: ein längerer Sprung (Textsuche, Lesezeichen, Seitenzahl)
    // merkt sich die Herkunft, das Weiterblättern um eine Seite nicht.
    private readonly Stack<int> _viewBack = new();
    /// <summary>
    /// The back stack holds pages left by longer jumps, and the forward stack holds pages left by
    /// going back.
    /// </summary>
    private readonly Stack<int> _viewForward = new();
    [ObservableProperty] private bool canGoBackView;
    [ObservableProperty] private bool canGoForwardView;
    /// <summary>
    /// Set while StepViewHistory calls GoToPage, so that move is not recorded and does not clear
    /// the forward stack.
    /// </summary>
    private bool _navigatingHistory;

    private void RecordJump(int from, int to)
    {
        // Moves to a neighbouring page and history moves are not recorded. Example: 3 → 4 is
        // ignored, while 3 → 10 pushes 3 and clears the forward stack.
        if (_navigatingHistory || Math.Abs(to - from) <= 1)
        {
            return;
        }
        _viewBack.Push(from);
        _viewForward.Clear();
        SyncViewHistory();
    }

    /// <summary>
    /// Back and forward share one routine with the two stacks swapped.
    /// </summary>
    public void GoBackView() => StepViewHistory(_viewBack, _viewForward);

    public void GoForwardView() => StepViewHistory(_viewForward, _viewBack);

    private void StepViewHistory(Stack<int> from, Stack<int> to)
    {
        // Pops until it finds an index that still exists, discarding entries made invalid by
        // removed pages. The current page goes onto the other stack, so the move can be reversed.
        while (from.Count > 0)
        {
            var previous = from.Pop();
            if (previous >= 0 && previous < Pages.Count)
            {
                to.Push(CurrentPageIndex);
                _navigatingHistory = true;
                try
                {
                    GoToPage(previous);
                }
                finally
                {
                    _navigatingHistory = false;
                }
                break;
            }
        }
        SyncViewHistory();
    }

    private void SyncViewHistory()
    {
        CanGoBackView = _viewBack.Count > 0;
        CanGoForwardView = _viewForward.Count > 0;
    }

    /// <summary>
    /// Opacity choices in percent, matching ToolOpacity.
    /// </summary>
    public static IReadOnlyList<int> Opacities { get; } = [100, 75, 50, 25];
    public static IReadOnlyList<double> StrokeWidths { get; } = [0.5, 1, 1.5, 2, 3, 4, 6, 8];
    public static IReadOnlyList<double> TextSizes { get; } = [8, 9, 10, 11, 12, 14, 16, 18, 24, 32, 48];
    /// <summary>
    /// Text entries that TrySetZoomText can parse; the smallest and largest match MinZoom and
    /// MaxZoom.
    /// </summary>
    public static IReadOnlyList<string> ZoomPresets { get; } = ["10%", "25%", "50%", "75%", "100%", "125%", "150%", "200%", "300%", "400%", "800%"];
    /// <summary>
    /// Key is what the settings store, and Name is what the user sees. White uses a transparent
    /// colour, so no tint is drawn.
    /// </summary>
    public static IReadOnlyList<(string Key, string Name, Color Color)> PaperColors { get; } =
    [
        ("White", Loc.T("Weiß"), Colors.Transparent),
        ("Sepia", "Sepia", Color.FromArgb(0x46, 0xF4, 0xD9, 0xA6)),
        ("Green", Loc.T("Augenschonend (Grün)"), Color.FromArgb(0x46, 0xC7, 0xE8, 0xC5)),
        ("Grey", Loc.T("Grau"), Color.FromArgb(0x46, 0xB8, 0xBC, 0xC4)),
    ];

    /// <summary>Papiertönung der Seiten gemäß Einstellung.</summary>
    public IBrush PaperTint
    {
        get
        {
            // Builds a new brush on every read. An unknown or missing key gives transparent.
            foreach (var (key, _, color) in PaperColors)
            {
                if (key == App.Settings.PaperColor)
                {
                    return new SolidColorBrush(color);
                }
            }
            return Brushes.Transparent;
        }
    }

    /// <summary>Papierfarbe wählen (persistiert).</summary>
    public void SetPaperColor(string key)
    {
        // PaperTint reads the setting on each get, so it shows the new key once its change is
        // raised, as OnSettingsChanged does.
        App.Settings.PaperColor = key;
        App.CommitSettings();
    }

    /// <summary>
    /// Every change to the filter text rebuilds the visible list from _allComments.
    /// </summary>
    partial void OnCommentFilterChanged(string? value) => ApplyCommentFilter();
    /// <summary>
    /// The page grid is shown only on the Page tab with a document open; any other tab hides it.
    /// </summary>
    partial void OnRibbonTabChanged(RibbonTab value) => PageGridVisible = value == RibbonTab.Page && HasDocument;
    /// <summary>
    /// RefreshObjectsAsync runs on every tool change, loading images when the object tool is chosen
    /// and clearing them otherwise.
    /// </summary>
    partial void OnActiveToolChanged(AnnotationTool value)
    {
        // Mit einem Werkzeug wird auf der Seite gearbeitet – Seitenraster ausblenden
        if (value != AnnotationTool.None)
        {
            PageGridVisible = false;
        }
        RefreshObjectsAsync();
    }

    /// <summary>
    /// Each page is told separately, because its displayed size depends on the zoom.
    /// </summary>
    partial void OnZoomFactorChanged(double value)
    {
        foreach (var page in Pages)
        {
            page.NotifyZoomChanged();
        }
    }
}
