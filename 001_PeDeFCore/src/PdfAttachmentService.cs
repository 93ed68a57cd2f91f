using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Verwaltet die eingebetteten Dateianhaenge eines Dokuments: Einlagern, Auflisten,
/// Auslesen, Beschreiben und Loeschen.
/// </summary>
public static class PdfAttachmentService
{
    /// <summary>
    /// Legt eine Datei als Anhang in das Dokument. Ein vorhandener Name wird nicht
    /// ueberschrieben, sondern mit nachgestellter Zaehlung eingelagert.
    /// </summary>
    public static byte[] Embed(byte[] pdf, string fileName, byte[] content)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(content);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException(Loc.T("Dateiname darf nicht leer sein."), nameof(fileName));
        }

        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Modify);
        // Entries are collected before any change, so existing files from every level of the tree,
        // including nested /Kids, end up in the new flat array.
        List<(string Name, PdfItem File)> entries = [.. Entries(doc).Select(e => (((PdfString)e.Names.Elements[e.Position]).Value, e.Names.Elements[e.Position + 1]))];

        // Only the file part of the name is kept, so a path passed in never becomes part of the
        // key.
        string baseName = Path.GetFileName(fileName);
        string key = baseName;
        // Duplicate names get a counter before the extension, e.g. "report.pdf" becomes "report
        // (2).pdf", then "report (3).pdf" while that is taken.
        for (int copy = 2; entries.Any(e => e.Name == key); copy++)
        {
            key = $"{Path.GetFileNameWithoutExtension(baseName)} ({copy}){Path.GetExtension(baseName)}";
        }

        PdfDictionary stream = new(doc);
        doc.Internals.AddObject(stream);
        stream.Elements.SetName("/Type", "/EmbeddedFile");
        PdfDictionary parameters = new(doc);
        // /Size records the raw content length, which List prefers over the decoded stream length.
        parameters.Elements.SetInteger("/Size", content.Length);
        stream.Elements["/Params"] = parameters;
        stream.CreateStream(content);

        PdfDictionary spec = new(doc);
        doc.Internals.AddObject(spec);
        spec.Elements.SetName("/Type", "/Filespec");
        spec.Elements["/F"] = new PdfString(key);
        // /F carries the plain string and /UF the Unicode form of the same key, so readers that
        // only know one of them still see a name.
        spec.Elements["/UF"] = new PdfString(key, PdfStringEncoding.Unicode);
        PdfDictionary names = new(doc);
        names.Elements["/F"] = stream.Reference;
        spec.Elements["/EF"] = names;
        entries.Add((key, spec.Reference));

        // Der Namenbaum wird auf eine einstufige Struktur zurueckgefuehrt, damit Eintraege
        // nicht verloren gehen oder doppelt vorkommen.
        PdfArray flat = new(doc);
        foreach ((string entryName, PdfItem file) in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            flat.Elements.Add(new PdfString(entryName, PdfStringEncoding.Unicode));
            flat.Elements.Add(file);
        }
        PdfDictionary embedded = new(doc);
        embedded.Elements["/Names"] = flat;

        PdfDictionary catalog = doc.Internals.Catalog;
        (Deref(catalog.Elements["/Names"]) ?? NewChild(doc, catalog, "/Names"))
            .Elements["/EmbeddedFiles"] = embedded;

        return Save(doc);
    }

    private static PdfDictionary NewChild(PdfDocument doc, PdfDictionary parent, string key)
    {
        PdfDictionary child = new(doc);
        parent.Elements[key] = child;
        return child;
    }

    /// <summary>Listet die eingelagerten Anhaenge in der Reihenfolge ihres Namenbaums auf.</summary>
    public static IReadOnlyList<AttachmentInfo> List(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Import);
        return [.. Entries(doc).Select((entry, index) =>
        {
            PdfDictionary? file = FileStream(entry.Spec);
            // /Params/Size ist die vom Aussteller gemeldete Laenge; ohne sie steht nur die
            // Laenge des entpackten Stroms zur Verfuegung.
            long size = file?.Elements.GetDictionary("/Params")?.Elements.GetInteger("/Size")
                is int declared and > 0
                ? declared
                : file?.Stream?.UnfilteredValue.Length ?? 0;
            return new AttachmentInfo(index, NameOf(entry), size, entry.Spec.Elements.GetString("/Desc"));
        })];
    }

    /// <summary>Entpackte Bytes des Anhangs am angegebenen Index.</summary>
    public static byte[] Extract(byte[] pdf, int index)
    {
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Import);
        // Import mode suffices here, since nothing is written back.
        return FileStream(EntryAt(doc, index).Spec)?.Stream?.UnfilteredValue
            ?? throw new InvalidOperationException(Loc.T("Der Anhang enthält keine Daten."));
    }

    /// <summary>
    /// Setzt die Beschreibung eines Anhangs. Eine leere Beschreibung entfernt den
    /// Eintrag, da ein leerer String dasselbe aussagt wie sein Fehlen.
    /// </summary>
    public static byte[] SetDescription(byte[] pdf, int index, string description)
    {
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Modify);
        PdfDictionary spec = EntryAt(doc, index).Spec;
        // Null and the empty string both remove /Desc; whitespace is stored as given.
        if (string.IsNullOrEmpty(description))
        {
            spec.Elements.Remove("/Desc");
        }
        else
        {
            spec.Elements["/Desc"] = new PdfString(description, PdfStringEncoding.Unicode);
        }
        return Save(doc);
    }

    /// <summary>
    /// Loescht einen Anhang aus dem Namenbaum. Das Dateistrom-Objekt bleibt als Leiche
    /// in der Objekttabelle zurueck; eine Neuvergabe von Objektnummern erfolgt nicht.
    /// </summary>
    public static byte[] Delete(byte[] pdf, int index)
    {
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Modify);
        Entry entry = EntryAt(doc, index);
        // The file item at Position + 1 is removed first, because removing the key first would
        // shift the file item down to Position.
        entry.Names.Elements.RemoveAt(entry.Position + 1);
        entry.Names.Elements.RemoveAt(entry.Position);
        return Save(doc);
    }

    private static Entry EntryAt(PdfDocument doc, int index)
    {
        // The index refers to the same walk order that List reports, so indices from List stay
        // valid only until the next change.
        List<Entry> entries = [.. Entries(doc)];
        return index >= 0 && index < entries.Count
            ? entries[index]
            : throw new ArgumentOutOfRangeException(nameof(index), Loc.F($"Anhang {index} existiert nicht."));
    }

    private static IEnumerable<Entry> Entries(PdfDocument doc)
    {
        PdfDictionary? names = Deref(doc.Internals.Catalog.Elements["/Names"]);
        PdfDictionary? embedded = names is null ? null : Deref(names.Elements["/EmbeddedFiles"]);
        return embedded is null ? [] : Walk(embedded, 0);
    }

    private static IEnumerable<Entry> Walk(PdfDictionary node, int depth)
    {
        // The depth limit stops cyclic or very deep /Kids chains; entries below depth 32 are
        // silently skipped.
        if (depth > 32)
        {
            yield break;
        }

        if (DerefArray(node.Elements["/Names"]) is PdfArray pairs)
        {
            // The loop stops before an unpaired trailing key, and pairs whose value is not a
            // dictionary are skipped, so such entries are never counted in indices.
            for (int i = 0; i + 1 < pairs.Elements.Count; i += 2)
            {
                if (Deref(pairs.Elements[i + 1]) is { } spec)
                {
                    yield return new Entry(pairs, i, spec);
                }
            }
        }

        if (DerefArray(node.Elements["/Kids"]) is { } kids)
        {
            foreach (PdfItem kid in kids.Elements)
            {
                if (Deref(kid) is { } child)
                {
                    foreach (Entry entry in Walk(child, depth + 1))
                    {
                        yield return entry;
                    }
                }
            }
        }
    }

    private sealed record Entry(PdfArray Names, int Position, PdfDictionary Spec);

    /// <summary>Anzeigename: Unicode-Form vor /F, sonst der Schluessel im Namenbaum.</summary>
    private static string NameOf(Entry entry)
    {
        string name = entry.Spec.Elements.GetString("/UF");
        if (name.Length == 0)
        {
            name = entry.Spec.Elements.GetString("/F");
        }
        if (name.Length == 0 && entry.Names.Elements[entry.Position] is PdfString key)
        {
            name = key.Value;
        }
        // Backslashes are turned into slashes first so that GetFileName strips Windows-style
        // folders on every platform.
        name = Path.GetFileName(name.Replace('\\', '/'));
        // An empty result falls back to a fixed localized label.
        return name.Length > 0 ? name : Loc.T("Anhang");
    }

    /// <summary>Dateistrom einer Filespec: bevorzugt /F, sonst /UF.</summary>
    private static PdfDictionary? FileStream(PdfDictionary spec)
    {
        return Deref(spec.Elements["/EF"]) is { } ef
            ? Deref(ef.Elements["/F"]) ?? Deref(ef.Elements["/UF"])
            : null;
    }

    /// <summary>Loest eine indirekte Referenz auf; bei anderen Typen liefert sie <see langword="null"/>.</summary>
    private static PdfDictionary? Deref(PdfItem? item) => item is PdfReference { Value: PdfDictionary dict } ? dict : item as PdfDictionary;

    private static PdfArray? DerefArray(PdfItem? item) => item is PdfReference { Value: PdfArray array } ? array : item as PdfArray;

    /// <summary>
    /// The input array is wrapped read-only, so Open never alters the caller's bytes.
    /// </summary>
    private static PdfDocument Open(byte[] pdf, PdfDocumentOpenMode mode) => PdfReader.Open(new MemoryStream(pdf, writable: false), mode);

    private static byte[] Save(PdfDocument doc)
    {
        using MemoryStream output = new();
        // closeStream is false because the bytes are read from the stream after Save.
        doc.Save(output, closeStream: false);
        return output.ToArray();
    }
}
