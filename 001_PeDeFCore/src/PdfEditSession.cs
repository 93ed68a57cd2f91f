using System.Runtime.CompilerServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// In-Memory-Bearbeitungssitzung für die Ansicht. Alle seitenweisen
/// Operationen laufen ohne Zwischendateien. Jeder erfolgreiche Schritt legt
/// die vorherigen Bytes im Undo-Stack ab (Deckel 30).
///
/// Worker-tauglich: kein statischer Zustand.
/// </summary>
public sealed class PdfEditSession
{
    /// <summary>
    /// Once 30 undo steps are held, pushing another drops the oldest one.
    /// </summary>
    private const int MaxHistory = 30;

    /// <summary>
    /// This always holds unencrypted bytes. Every load path below can therefore open it without a
    /// password.
    /// </summary>
    private byte[] _current;
    /// <summary>
    /// This is set only for sessions that could be opened for reading but not for modifying. It
    /// holds the file bytes as read, and Save writes them back unchanged.
    /// </summary>
    private byte[] _restrictedOriginal;
    private readonly LinkedList<byte[]> _undo = new();
    private readonly LinkedList<byte[]> _redo = new();

    private PdfEditSession(byte[] current, string? filePath, PdfProtection? protection, bool openedWithPassword)
    {
        _current = current;
        FilePath = filePath;
        Protection = protection;
        OpenedWithPassword = openedWithPassword;
        // The page count is read from the bytes themselves, so it can never drift from the
        // content.
        PageCount = CountPages(current);
    }

    /// <summary>Pfad der Ausgangsdatei (null bei neu erzeugten Dokumenten).</summary>
    public string? FilePath { get; private set; }

    /// <summary>Schutzeinstellungen für neu gespeicherte Kopien. Bei einem
    /// trotz Schutz geöffneten Dokument steht hier, was es schon hatte. Das
    /// wird beim Speichern erhalten und nie stillschweigend entfernt.</summary>
    public PdfProtection? Protection { get; private set; }

    /// <summary>True, wenn sich das Dokument nur lesend öffnen ließ. Ändern
    /// ist dann gesperrt, bis <see cref="Unlock"/> es mit dem
    /// Berechtigungspasswort freigibt.</summary>
    public bool IsRestricted => _restrictedOriginal is not null;

    /// <summary>True, wenn das Dokument ein Passwort zum Öffnen hat, das PeDeF nicht kennt.
    /// Ohne diesen Zustand ließe ein bloßes „Speichern unter" eine Kopie liegen, die
    /// niemand öffnen kann. Deshalb wird das Speichern dann verweigert.</summary>
    public bool OpenPasswordUnknown { get; private set; }

    /// <summary>True, wenn das Dokument mit einem Passwort geöffnet wurde.</summary>
    public bool OpenedWithPassword { get; private set; }

    /// <summary>Berechtigungen der Sitzung. Nur lesend geöffnete Dokumente
    /// erlauben weder Ändern noch Kommentieren, Formulare oder Zusammenstellen.</summary>
    public PdfPermissions Permissions { get; private set; } = PdfPermissions.All;

    /// <summary>True, sobald die Sitzung eine ungespeicherte Bearbeitung hat.</summary>
    public bool IsDirty { get; private set; }

    public int PageCount { get; private set; }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Aktueller PDF-Inhalt – die Datenquelle der Seitenliste.</summary>
    public byte[] CurrentBytes => _current;

    public static PdfEditSession Open(string path, string? password = null)
    {
        byte[] bytes = File.ReadAllBytes(path);
        PdfDocument opened;
        try
        {
            // This first load must succeed in Modify mode. If it fails only because of the
            // permissions, the read-only fallback below takes over.
            opened = LoadDocument(bytes, password);
        }
        catch (PdfReaderException) when (TryOpenRestricted(bytes, path, password) is { } session)
        {
            // nur lesend ladbar: eingeschränkte Sitzung
            return session;
        }
        // Without a password there is no protection to preserve. With one, the protection is
        // rebuilt so that saving re-applies it.
        PdfProtection? existing = password is null ? null : ExistingProtection(bytes, password, opened);
        // The session keeps a decrypted copy. Protection is re-applied only at save time, through
        // ApplyProtection.
        return new PdfEditSession(ToPlainBytes(opened), path, existing, password is not null)
        {
            OpenPasswordUnknown = IsOpenPasswordUnknown(existing),
        };
    }

    /// <summary>Schutz eines geöffneten Dokuments rekonstruieren. Lässt es sich
    /// ohne Passwort lesen, war das Passwort ein reines Berechtigungspasswort.
    /// Sonst ist es auch das Passwort zum Öffnen.</summary>
    private static PdfProtection? ExistingProtection(byte[] encrypted, string ownerPassword, PdfDocument opened) =>
        new PdfProtection(CanRead(encrypted, null) ? null : ownerPassword, ownerPassword, PdfPermissions.Of(opened));

    /// <summary>
    /// A stored open password combined with restricted permissions marks the open password as
    /// unknown. Saving is then refused until the user sets or removes the protection.
    /// </summary>
    private static bool IsOpenPasswordUnknown(PdfProtection? protection) =>
        protection?.OpenPassword is not null && protection.Permissions != PdfPermissions.All;

    /// <summary>Öffnet ein Dokument, das sich nicht zum Ändern, wohl aber zum
    /// Lesen laden lässt. Die Sitzung sperrt Ändern, Kommentieren, Formulare
    /// und Zusammenstellen. Mit Passwort werden die Seiten in ein neues,
    /// unverschlüsseltes Dokument übernommen.</summary>
    private static PdfEditSession? TryOpenRestricted(byte[] bytes, string path, string? password)
    {
        // A file that cannot be read even in Import mode yields null. The exception filter then
        // does not match and the original PdfReaderException propagates.
        if (!CanRead(bytes, password))
        {
            return null;
        }
        using PdfDocument opened = LoadDocument(bytes, password, PdfDocumentOpenMode.Import);
        // Whatever the file grants, the read-only session always denies editing, annotating, form
        // filling and assembling.
        PdfPermissions perms = PdfPermissions.Of(opened) with
        {
            Modify = false, Annotate = false, FillForms = false, Assemble = false,
        };
        byte[] content = bytes;
        // Encrypted content would fail the password-less loads used everywhere else. The pages are
        // therefore copied into a fresh, unencrypted document. Without a password the bytes are
        // kept as read.
        if (password is not null)
        {
            using var fresh = new PdfDocument();
            foreach (PdfPage page in opened.Pages)
            {
                fresh.AddPage(page);
            }
            content = ToBytes(fresh);
        }
        // The protection stays null here. Save writes _restrictedOriginal back anyway, so the
        // file's own protection survives.
        return new PdfEditSession(content, path, null, password is not null)
        {
            _restrictedOriginal = bytes,
            Permissions = perms,
        };
    }

    /// <summary>
    /// Import mode is enough to test readability. An exception other than PdfReaderException is not
    /// caught here and propagates.
    /// </summary>
    private static bool CanRead(byte[] bytes, string? password)
    {
        try
        {
            using PdfDocument probe = LoadDocument(bytes, password, PdfDocumentOpenMode.Import);
            return true;
        }
        catch (PdfReaderException)
        {
            return false;
        }
    }

    /// <summary>Eingeschränkte Sitzung mit dem Berechtigungspasswort freigeben.
    /// Gelingt das Laden zum Ändern, wird der Inhalt ohne Verschlüsselung
    /// übernommen und der bisherige Schutz gemerkt.</summary>
    public void Unlock(string permissionsPassword)
    {
        // On a session that is not restricted, this does nothing.
        if (_restrictedOriginal is not { } original)
        {
            return;
        }
        PdfDocument probe;
        try
        {
            probe = LoadDocument(original, permissionsPassword);
        }
        catch (PdfReaderException)
        {
            // A wrong password leaves the session unchanged and still restricted.
            throw new UnauthorizedAccessException(Loc.T("Das Berechtigungspasswort stimmt nicht."));
        }
        // The protection is derived from the original encrypted bytes, not from the read-only
        // copy, so the real open and permission passwords are captured.
        Protection = ExistingProtection(original, permissionsPassword, probe);
        OpenPasswordUnknown = IsOpenPasswordUnknown(Protection);
        // ToPlainBytes also disposes the probe document.
        _current = ToPlainBytes(probe);
        _restrictedOriginal = null;
        Permissions = PdfPermissions.All;
        AfterStateChange();
        // NICHT dirty: der Bestand ist unverändert.
    }

    /// <summary>Leeres Dokument mit einer A4-Seite.</summary>
    public static PdfEditSession CreateBlank() => CreateBlank(PageSize.A4.Width, PageSize.A4.Height);

    /// <summary>Leeres Dokument mit einer Seite in angegebener Größe (Punkt).</summary>
    public static PdfEditSession CreateBlank(double widthPt, double heightPt)
    {
        using var doc = new PdfDocument();
        PdfPage page = doc.AddPage();
        page.Width = XUnit.FromPoint(widthPt);
        page.Height = XUnit.FromPoint(heightPt);
        return new PdfEditSession(ToBytes(doc), null, null, false);
    }

    /// <summary>Sitzung aus bereits vorliegenden PDF-Bytes. Sie gilt als
    /// ungespeichert.</summary>
    public static PdfEditSession FromImportedBytes(byte[] pdfBytes)
    {
        // Imported bytes may be encrypted. They are stored unencrypted so that later loads without
        // a password succeed.
        return new PdfEditSession(ToPlainBytes(LoadDocument(pdfBytes, null)), null, null, false) { IsDirty = true };
    }

    // ---------------------------------------------------------------
    // Seitenweise mutierende Operationen (eine erfolgreiche = 1 Schritt).
    // ---------------------------------------------------------------

    /// <summary>Seiten im Uhrzeigersinn um <paramref name="degreesClockwise"/>
    /// drehen (negativ = gegen den Uhrzeigersinn).</summary>
    public void RotatePages(IReadOnlyList<int> pageIndices, int degreesClockwise)
    {
        // This check runs before Apply, so an invalid angle creates no undo step.
        if (degreesClockwise % 90 != 0)
        {
            throw new ArgumentException(
                Loc.T("Drehung muss ein Vielfaches von 90° sein."), nameof(degreesClockwise));
        }
        Apply(doc =>
        {
            foreach (int index in pageIndices)
            {
                RequirePage(doc, index);
                PdfPage page = doc.Pages[index];
                // Example: 270 + 180 = 450, which gives 90.
                page.Rotate = (page.Rotate + degreesClockwise) % 360;
            }
        });
    }

    /// <summary>Seiten löschen (mind. eine bleibt).</summary>
    public void DeletePages(IReadOnlyList<int> pageIndices)
    {
        // Duplicates are removed before the count is taken. Deleting indices 2 and 2 on a two-page
        // document therefore counts as one page and is allowed.
        if (pageIndices.Distinct().Count() >= PageCount)
        {
            throw new InvalidOperationException(Loc.T("Es muss mindestens eine Seite übrig bleiben."));
        }
        Apply(doc =>
        {
            var gone = new HashSet<PdfSharp.Pdf.Advanced.PdfReference>();
            // Deleting from the highest index down keeps the lower indices valid while pages are
            // removed.
            foreach (int index in pageIndices.Distinct().OrderByDescending(i => i))
            {
                RequirePage(doc, index);
                if (doc.Pages[index].Reference is { } page) gone.Add(page);
                doc.Pages.RemoveAt(index);
            }
            RemoveBookmarksOf(doc.Outlines, gone);
        });
    }

    /// <summary>Lesezeichen gelöschter Seiten fallen mit weg; ihre Unterpunkte rücken an ihre Stelle.</summary>
    private static void RemoveBookmarksOf(PdfOutlineCollection outlines, HashSet<PdfSharp.Pdf.Advanced.PdfReference> gone)
    {
        for (int i = outlines.Count - 1; i >= 0; i--)
        {
            var node = outlines[i];
            RemoveBookmarksOf(node.Outlines, gone);
            if (node.DestinationPage?.Reference is not { } page || !gone.Contains(page)) continue;
            var children = node.Outlines.ToList();
            node.Outlines.Clear();
            outlines.RemoveAt(i);
            // PDFsharp inserts only before an entry; behind the last one the children are added.
            for (int c = 0; c < children.Count; c++)
                if (i + c < outlines.Count) outlines.Insert(i + c, children[c]); else outlines.Add(children[c]);
        }
    }

    /// <summary>Seite von <paramref name="fromIndex"/> nach
    /// <paramref name="toIndex"/> verschieben.</summary>
    public void MovePage(int fromIndex, int toIndex)
    {
        // Equal indices return before Apply, so no undo step and no dirty flag result.
        if (fromIndex == toIndex)
        {
            return;                            // Drop auf sich selbst: kein Schritt
        }
        Apply(doc =>
        {
            RequirePage(doc, fromIndex);
            if (toIndex < 0 || toIndex >= doc.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(toIndex));
            }
            // The page is accessed so that it is loaded before the page tree is rearranged.
            _ = doc.Pages[fromIndex];              // Seite vor dem Verschieben laden
            doc.Pages.MovePage(fromIndex, toIndex);
        });
    }

    /// <summary>Leere Seite an <paramref name="atIndex"/> einfügen. Ohne
    /// Größenangabe übernimmt sie die Größe der benachbarten Seite.</summary>
    public void InsertBlankPage(int atIndex, double? widthPt = null, double? heightPt = null)
    {
        Apply(doc =>
        {
            var page = new PdfPage();
            if (widthPt is { } width && heightPt is { } height)
            {
                page.Width = XUnit.FromPoint(width);
                page.Height = XUnit.FromPoint(height);
            }
            else if (doc.PageCount > 0)
            {
                // The neighbour index is clamped, so inserting past the end copies the size of the
                // last page. If there are no pages and no size is given, the page keeps PDFsharp's
                // default size.
                PdfPage neighbour = doc.Pages[Math.Clamp(atIndex, 0, doc.PageCount - 1)];
                page.Width = neighbour.Width;
                page.Height = neighbour.Height;
            }
            // Example: with 3 pages, an atIndex of 7 becomes 3, and the page is appended instead
            // of inserted.
            int insertAt = Math.Clamp(atIndex, 0, doc.PageCount);
            if (insertAt >= doc.PageCount)
            {
                doc.AddPage(page);
            }
            else
            {
                doc.Pages.Insert(insertAt, page);
            }
        });
    }

    /// <summary>Schutz über ein Passwort setzen; null entfernt den Schutz.</summary>
    public void SetPassword(string? password)
    {
        SetProtection(password is null ? null : PdfProtection.WithPassword(password));
    }

    /// <summary>Komplett-Schutz setzen oder entfernen.</summary>
    public void SetProtection(PdfProtection? protection)
    {
        // This is reference or record equality on PdfProtection. An unchanged value does not mark
        // the session dirty.
        if (Protection == protection)
        {
            return;
        }
        Protection = protection;
        OpenPasswordUnknown = false;       // expliziter Vorgang: Schutz ist jetzt bekannt
        OpenedWithPassword = protection?.OpenPassword is not null;
        IsDirty = true;
    }

    /// <summary>Inhalt vollständig ersetzen, etwa nach externer Bearbeitung.
    /// Ein Schritt mit Undo, danach ungespeichert.</summary>
    public void ReplaceContent(byte[] newBytes)
    {
        // Unlike Apply, the page count is recomputed from the new bytes. Invalid bytes therefore
        // throw only after the undo entry has been pushed.
        PushUndo();
        _current = newBytes;
        _redo.Clear();
        AfterStateChange();
        IsDirty = true;
    }

    /// <summary>Kopie speichern. Pfad und Dirty-Zustand der Sitzung
    /// bleiben unverändert.</summary>
    public void SaveCopy(string path)
    {
        // A read-only session holds an unprotected copy of the pages, so its copy is the file as
        // read, with its protection, just as Save writes it.
        if (_restrictedOriginal is { } original)
        {
            File.WriteAllBytes(path, original);
            return;
        }
        // Otherwise the save starts from the unencrypted bytes, and the known protection is
        // re-applied to the copy.
        using var doc = LoadDocument(_current, null);
        ApplyProtection(doc);
        doc.Save(path);
    }

    /// <summary>Neuen Zielpfad übernehmen. Die Sitzung gilt danach als
    /// ungespeichert.</summary>
    public void Rebase(string originalPath)
    {
        FilePath = originalPath;
        IsDirty = true;
    }

    /// <summary>Unter <paramref name="path"/> speichern und diesen Pfad übernehmen.</summary>
    public void Save(string path)
    {
        // Nur lesend geöffnete Dokumente werden unverändert zurückgeschrieben.
        if (_restrictedOriginal is { } original)
        {
            // The restricted bytes are written back byte for byte. Whatever edits the session
            // allowed are not applied.
            File.WriteAllBytes(path, original);
            FilePath = path;
            IsDirty = false;
            return;
        }
        using var doc = LoadDocument(_current, null);
        ApplyProtection(doc);
        doc.Save(path);
        FilePath = path;
        IsDirty = false;
    }

    /// <summary>Unter dem bisherigen Pfad speichern.</summary>
    public void SaveInPlace()
    {
        if (FilePath is null)
        {
            throw new InvalidOperationException(Loc.T("Noch kein Zielpfad – „Speichern unter“ verwenden."));
        }
        Save(FilePath);
    }

    /// <summary>Ausgewählte Seiten als neues PDF speichern.</summary>
    public void ExportPages(IReadOnlyList<int> pageIndices, string targetPath)
    {
        // Indices are taken in the order given. Duplicates produce repeated pages.
        using var source = LoadDocument(_current, null, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        foreach (int index in pageIndices)
        {
            if (index is < 0 || index >= source.PageCount)
            {
                throw new ArgumentOutOfRangeException(nameof(pageIndices), Loc.F($"Seite {index} existiert nicht."));
            }
            output.AddPage(source.Pages[index]);
        }
        ApplyProtection(output);
        output.Save(targetPath);
    }

    /// <summary>Jede Seite als eigene Datei speichern.</summary>
    public IReadOnlyList<string> SplitToSinglePages(string targetDirectory, string baseName)
    {
        using var source = LoadDocument(_current, null, PdfDocumentOpenMode.Import);
        var files = new List<string>();
        // Files are numbered from 1. An existing file with the same name is overwritten.
        for (int page = 0; page < source.PageCount; page++)
        {
            using var single = new PdfDocument();
            single.AddPage(source.Pages[page]);
            ApplyProtection(single);
            string file = Path.Combine(targetDirectory, $"{baseName}_{page + 1}.pdf");
            single.Save(file);
            files.Add(file);
        }
        return files;
    }

    /// <summary>Je Seitengruppe eine eigene Datei speichern.</summary>
    public IReadOnlyList<string> SplitToFiles(IReadOnlyList<IReadOnlyList<int>> groups, string targetDirectory, string baseName)
    {
        var files = new List<string>();
        for (int group = 0; group < groups.Count; group++)
        {
            string file = Path.Combine(targetDirectory, $"{baseName}_{group + 1}.pdf");
            // An invalid index in a later group throws after the earlier group files have already
            // been written.
            ExportPages(groups[group], file);
            files.Add(file);
        }
        return files;
    }

    /// <summary>Signierte Kopie schreiben; der bekannte Schutz bleibt erhalten.</summary>
    public void SignToFile(string path, byte[] pfx, string pfxPassword, SignatureInfo info) =>
        File.WriteAllBytes(
            path,
            PdfSignatureService.Sign(_current, pfx, pfxPassword, info, null, KnownProtection()));

    // ---------------------------------------------------------------
    // Einfüge-/Anhänge-/Beschneide-/Lesezeichen-/Anhang-Operationen.
    // ---------------------------------------------------------------

    /// <summary>Alle Seiten einer weiteren PDF an <paramref name="atIndex"/>
    /// einfügen.</summary>
    public void InsertPagesFromPdf(string otherPath, int atIndex, string? otherPassword = null)
    {
        Apply(doc =>
        {
            using var other = LoadSource(otherPath, otherPassword);
            // An out-of-range atIndex is clamped to the start or the end.
            int insertAt = Math.Clamp(atIndex, 0, doc.PageCount);
            for (int i = 0; i < other.PageCount; i++)
            {
                // The offset i keeps the inserted pages in their source order.
                doc.Pages.Insert(insertAt + i, other.Pages[i]);
            }
        });
    }

    /// <summary>Mehrere PDFs vollständig anhängen.</summary>
    public void AppendPdfs(IReadOnlyList<string> otherPaths)
    {
        Apply(doc =>
        {
            foreach (string path in otherPaths)
            {
                using var other = LoadSource(path, null);
                for (int i = 0; i < other.PageCount; i++)
                {
                    doc.AddPage(other.Pages[i]);
                }
            }
        });
    }

    /// <summary>Seiten beschneiden: setzt CropBox und MediaBox.
    /// Die Kanten sind Anteile (0–1) der angezeigten Seite, gemessen von links
    /// bzw. von oben.</summary>
    public void CropPages(IReadOnlyList<int> pageIndices, double left, double top, double right, double bottom)
    {
        Apply(doc =>
        {
            foreach (int index in pageIndices)
            {
                RequirePage(doc, index);
                PdfPage page = doc.Pages[index];
                // PageSpace maps the shown page through the current box's origin and /Rotate, so a
                // second crop or a crop of a turned page cuts where it was marked.
                var (paintLeft, paintBottom, paintRight, paintTop) = PageSpace.Of(page).ToUserRect(left, top, right - left, bottom - top);
                var box = new PdfRectangle(new XPoint(paintLeft, paintBottom), new XPoint(paintRight, paintTop));
                page.CropBox = box;
                page.MediaBox = box;
            }
        });
    }

    /// <summary>Größe reduzieren: <paramref name="level"/> wählt die
    /// Stufe, siehe <see cref="PdfCompressionService"/>.</summary>
    public void Compress(CompressionLevel level = CompressionLevel.Lossless) =>
        ReplaceWithUndo(PdfCompressionService.Compress(_current, level));

    /// <summary>Eine PDF anhängen – optional nur ausgewählte Seiten.</summary>
    public void AppendPdf(string path, IReadOnlyList<int>? pages = null)
    {
        Apply(doc =>
        {
            using var other = LoadSource(path, null);
            // With no selection, all pages of the source are appended in order.
            IEnumerable<int> indices = pages ?? Enumerable.Range(0, other.PageCount);
            foreach (int index in indices)
            {
                RequirePage(other, index);
                doc.AddPage(other.Pages[index]);
            }
        });
    }

    /// <summary>Dokumentbeschreibung (Metadaten) schreiben.</summary>
    public void SetDescription(PdfDescription description) =>
        ReplaceWithUndo(new PdfMetadataService().Write(_current, description));

    /// <summary>Letzten Schritt zurücknehmen.</summary>
    public void Undo()
    {
        // Undo and Redo leave IsDirty as it is.
        if (_undo.Last is null)
        {
            return;
        }
        // The current bytes move to the redo stack, so Redo can restore exactly this state.
        _redo.AddLast(_current);
        _current = _undo.Last.Value;
        _undo.RemoveLast();
        AfterStateChange();
    }

    /// <summary>Zurückgenommenen Schritt wiederherstellen.</summary>
    public void Redo()
    {
        if (_redo.Last is null)
        {
            return;
        }
        _undo.AddLast(_current);
        _current = _redo.Last.Value;
        _redo.RemoveLast();
        AfterStateChange();
    }

    /// <summary>Lesezeichen auf Seite <paramref name="pageIndex"/> anlegen.</summary>
    public void AddBookmark(int pageIndex, string title)
    {
        ReplaceWithUndo(PdfOutlineService.AddBookmark(_current, pageIndex, title));
    }

    public void RenameBookmark(int flatIndex, string title) =>
        ReplaceWithUndo(PdfOutlineService.RenameBookmark(_current, flatIndex, title));

    public void DeleteBookmark(int flatIndex) =>
        ReplaceWithUndo(PdfOutlineService.DeleteBookmark(_current, flatIndex));

    /// <summary>Datei als Anhang einbetten.</summary>
    public void EmbedAttachment(string fileName, byte[] content) =>
        ReplaceWithUndo(PdfAttachmentService.Embed(_current, fileName, content));

    /// <summary>Leeres Signaturfeld auf einer Seite anlegen.</summary>
    public void AddSignatureField(int pageIndex, double x, double y, double width, double height) =>
        ReplaceWithUndo(PdfSignatureService.AddSignatureField(_current, pageIndex, x, y, width, height));

    /// <summary>Neuen Inhalt als Schritt übernehmen: Undo-fähig, Redo verworfen,
    /// danach ungespeichert.</summary>
    private void ReplaceWithUndo(byte[] next)
    {
        PushUndo();
        _current = next;
        _redo.Clear();
        AfterStateChange();
        IsDirty = true;
    }

    /// <summary>Formularfelder des aktuellen Inhalts.</summary>
    public IReadOnlyList<FormField> ReadFormFields() => PdfFormService.ReadFields(_current);

    /// <summary>Einen Wert einer Auswahlliste des Formulars wählen.</summary>
    public void SetFormChoice(string fieldName, string value) =>
        ReplaceWithUndo(PdfFormService.SetChoice(_current, fieldName, value));

    /// <summary>Text- und Kontrollfelder ausfüllen.</summary>
    public void FillForm(
        IReadOnlyDictionary<string, string> textValues,
        IReadOnlyDictionary<string, bool> checkValues) =>
        ReplaceWithUndo(PdfFormService.FillFields(_current, textValues, checkValues));

    /// <summary>Den bekannten Schutz auf ein zu speicherndes Dokument anwenden.</summary>
    private void ApplyProtection(PdfDocument doc) => KnownProtection()?.ApplyTo(doc);

    /// <summary>Der Schutz, mit dem gespeichert wird. Ist das Passwort zum
    /// Öffnen unbekannt (<see cref="OpenPasswordUnknown"/>), wird das
    /// Speichern verweigert.</summary>
    private PdfProtection? KnownProtection()
    {
        // Every save path goes through here, so an unknown open password blocks all of them with
        // this exception.
        if (!OpenPasswordUnknown)
        {
            return Protection;
        }
        throw new InvalidOperationException(
            Loc.T("Dieses Dokument hat ein eigenes Passwort zum Öffnen, das PeDeF nicht kennt. ") +
            Loc.T("Bitte unter Schützen → „Passwort“ den Schutz neu festlegen oder ihn entfernen, dann speichern."));
    }

    /// <summary>Seitengrößen in Punkt, wie die Seiten angezeigt werden (Drehung und CropBox berücksichtigt).</summary>
    public IReadOnlyList<(double Width, double Height)> PageSizes()
    {
        using var doc = LoadDocument(_current, null, PdfDocumentOpenMode.Import);
        var sizes = new List<(double, double)>(doc.PageCount);
        for (int i = 0; i < doc.PageCount; i++)
        {
            var space = PageSpace.Of(doc.Pages[i]);
            sizes.Add((space.VisualWidth, space.VisualHeight));
        }
        return sizes;
    }

    // ---------------------------------------------------------------
    // Interna
    // ---------------------------------------------------------------

    private void Apply(System.Action<PdfDocument> mutate)
    {
        // The mutation works on a freshly loaded copy. If it throws, the current bytes, the undo
        // stack and the redo stack are untouched.
        using var doc = LoadDocument(_current, null);
        mutate(doc);
        byte[] next = ToBytes(doc);
        // The undo entry is pushed only after serialisation has succeeded.
        PushUndo();
        _current = next;
        // Any new step discards the redo history.
        _redo.Clear();
        AfterStateChange();
        IsDirty = true;
    }

    private void PushUndo()
    {
        _undo.AddLast(_current);
        while (_undo.Count > MaxHistory)
        {
            _undo.RemoveFirst();
        }
    }

    private void AfterStateChange()
    {
        PageCount = CountPages(_current);
    }

    private static void RequirePage(PdfDocument doc, int index)
    {
        if (index < 0 || index >= doc.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index), Loc.F($"Seite {index} existiert nicht."));
        }
    }

    /// <summary>Fremde PDF als Seitenquelle laden. Gegen Änderungen geschützte
    /// Quellen werden abgelehnt.</summary>
    private static PdfDocument LoadSource(string path, string? password)
    {
        byte[] content = File.ReadAllBytes(path);
        try
        {
            // The source must load in Modify mode. This test tells a source that is only protected
            // against changes apart from one that cannot be read at all.
            using var probe = LoadDocument(content, password); // muss zum Ändern ladbar sein
        }
        catch (PdfReaderException) when (CanRead(content, password))
        {
            throw new InvalidOperationException(Loc.F(
                $"„{Path.GetFileName(path)}“ ist gegen Änderungen geschützt – Seiten daraus lassen sich nur mit dem Berechtigungspasswort übernehmen."));
        }
        // Pages can be copied into another document only from an Import-mode source.
        return LoadDocument(content, password, PdfDocumentOpenMode.Import);
    }

    private static int CountPages(byte[] bytes)
    {
        using PdfDocument doc = LoadDocument(bytes, null, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    private static PdfDocument LoadDocument(
        byte[] bytes, string? password, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify)
    {
        // The stream is read-only over the stored array, so loading never alters session bytes.
        var stream = new MemoryStream(bytes, false);
        return password is null
            ? PdfReader.Open(stream, mode)
            : PdfReader.Open(stream, password, mode);
    }

    /// <summary>Dokument ohne Verschlüsselung in Bytes schreiben und es
    /// danach freigeben.</summary>
    private static byte[] ToPlainBytes(PdfDocument doc)
    {
        using (doc)
        {
            // Encryption and passwords are cleared, so the stored bytes open without a password.
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            return ToBytes(doc);
        }
    }

    /// <summary>Dokument in Bytes schreiben.</summary>
    private static byte[] ToBytes(PdfDocument doc)
    {
        using var stream = new MemoryStream();
        doc.Save(stream, false);
        return stream.ToArray();
    }
}
