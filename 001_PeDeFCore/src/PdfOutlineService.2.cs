using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
///     Pflegt das PDF-Lesezeichen-Outline (dokumentweit). Es wird immer das GANZE Dokument
///     gespeichert. Lesezeichen anlegen (Ziel = 0-basierte Seite), umbenennen und entfernen;
///     adressiert werden sie über einen Flachindex in Baumreihenfolge.
/// </summary>
public static class PdfOutlineService
{
    /// <summary>Fügt unten ein neues Lesezeichen mit Ziel = übergebene 0-basierte Seite hinzu.</summary>
    public static byte[] AddBookmark(byte[] pdf, int pageIndex, string title)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        if (string.IsNullOrWhiteSpace(title))
            throw new ArgumentException(Loc.T("Titel darf nicht leer sein."), nameof(title));
        using var doc = Open(pdf);
        // Checked only after opening, because the page count comes from the document.
        if (pageIndex < 0 || pageIndex >= doc.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        // The last argument makes the new bookmark show as opened.
        doc.Outlines.Add(title.Trim(), doc.Pages[pageIndex], true);
        return Save(doc);
    }

    /// <summary>Benennt ein Ziel-Lesezeichen per Flachindex (Reihenfolge via <see cref="Count"/>) um.</summary>
    public static byte[] RenameBookmark(byte[] pdf, int flatIndex, string newTitle)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        if (string.IsNullOrWhiteSpace(newTitle))
            throw new ArgumentException(Loc.T("Titel darf nicht leer sein."), nameof(newTitle));
        using var doc = Open(pdf);
        NodeAt(doc, flatIndex).Title = newTitle.Trim();
        return Save(doc);
    }

    /// <summary>Entfernt ein Lesezeichen per Flachindex aus seiner Elternsammlung.</summary>
    public static byte[] DeleteBookmark(byte[] pdf, int flatIndex)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var doc = Open(pdf);
        // Each node is stored with the collection that holds it, because a nested bookmark can
        // only be removed from its own parent collection, not from doc.Outlines.
        var list = new List<(PdfOutline Node, PdfOutlineCollection ParentCollection)>();
        Collect(doc.Outlines, list);
        if (flatIndex < 0 || flatIndex >= list.Count)
            throw new ArgumentOutOfRangeException(nameof(flatIndex));
        var (node, parent) = list[flatIndex];
        // Removing a parent also drops its children, so later flat indices shift down.
        parent.Remove(node);
        return Save(doc);
    }

    /// <summary>Anzahl der Lesezeichen (Flachindex-Reichweite).</summary>
    public static int Count(byte[] pdf)
    {
        using var doc = Open(pdf);
        var list = new List<(PdfOutline Node, PdfOutlineCollection ParentCollection)>();
        Collect(doc.Outlines, list);
        return list.Count;
    }

    private static PdfOutline NodeAt(PdfDocument doc, int flatIndex)
    {
        var list = new List<(PdfOutline Node, PdfOutlineCollection ParentCollection)>();
        Collect(doc.Outlines, list);
        if (flatIndex < 0 || flatIndex >= list.Count)
            throw new ArgumentOutOfRangeException(nameof(flatIndex));
        return list[flatIndex].Node;
    }

    // Reihenfolge wie im Baum (Eltern vor Kindern), mit Elternsammlung zum Entfernen.
    private static void Collect(PdfOutlineCollection outlines,
        List<(PdfOutline Node, PdfOutlineCollection ParentCollection)> into)
    {
        // Pre-order walk, parents before children. Count, rename and delete all use this order, so
        // a flat index means the same node everywhere. Example: A with children B and C, then D,
        // gives A=0, B=1, C=2, D=3.
        foreach (var o in outlines)
        {
            into.Add((o, outlines));
            Collect(o.Outlines, into);
        }
    }

    /// <summary>
    /// The input stream is read-only; Modify mode is still required for the document to be saved
    /// again.
    /// </summary>
    private static PdfDocument Open(byte[] pdf) =>
        PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);

    private static byte[] Save(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        // Passing false keeps the stream open so ToArray can still read it afterwards.
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
