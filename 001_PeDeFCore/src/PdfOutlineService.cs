/*
 * Each public method opens the PDF bytes as an editable document, reads or changes its bookmark
 * tree, and the editing methods serialize the result to a new byte array. Bookmarks are addressed
 * by a depth-first, parent-before-children index that Collect rebuilds on every call. Each index
 * is therefore valid only until the next edit.
 */
namespace PeDeF.Core;

using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

/// <summary>
/// Bookmark (outline) editing via PdfSharp's Outlines collection. Works
/// on a FLAT index over all bookmarks depth-first.
/// </summary>
public static class PdfOutlineService
{
    public static byte[] AddBookmark(byte[] pdf, int pageIndex, string title)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ArgumentException(Loc.T("Titel darf nicht leer sein."), nameof(title));
        }

        using var doc = Open(pdf);
        if (pageIndex < 0 || pageIndex >= doc.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex));
        }

        // Adds a new bookmark to the top-level collection, pointing at the chosen page.
        doc.Outlines.Add(title.Trim(), doc.Pages[pageIndex], true);
        return Save(doc);
    }

    public static byte[] RenameBookmark(byte[] pdf, int flatIndex, string newTitle)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        if (string.IsNullOrWhiteSpace(newTitle))
        {
            throw new ArgumentException(Loc.T("Titel darf nicht leer sein."), nameof(newTitle));
        }

        using var doc = Open(pdf);
        // NodeAt resolves the index the same way Delete and Count do, so one index means the same
        // bookmark in all three.
        NodeAt(doc, flatIndex).Title = newTitle.Trim();
        return Save(doc);
    }

    /// <summary>
    /// Removes one bookmark together with its children.
    /// </summary>
    public static byte[] DeleteBookmark(byte[] pdf, int flatIndex)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using var doc = Open(pdf);
        var nodes = new List<(PdfOutline Node, PdfOutlineCollection Parent)>();
        Collect(doc.Outlines, nodes);
        // The bounds check is repeated here rather than calling NodeAt, because deletion also
        // needs the owning collection.
        if (flatIndex < 0 || flatIndex >= nodes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(flatIndex));
        }

        var (node, parent) = nodes[flatIndex];
        // Removing from the parent that holds the node also drops its children, since they hang
        // off the node's own Outlines.
        parent.Remove(node);
        return Save(doc);
    }

    /// <summary>
    /// Counts nested bookmarks too, so the result minus one is the highest valid flatIndex.
    /// </summary>
    public static int Count(byte[] pdf)
    {
        using var doc = Open(pdf);
        var nodes = new List<(PdfOutline Node, PdfOutlineCollection Parent)>();
        Collect(doc.Outlines, nodes);
        return nodes.Count;
    }

    private static PdfOutline NodeAt(PdfDocument doc, int flatIndex)
    {
        var nodes = new List<(PdfOutline Node, PdfOutlineCollection Parent)>();
        Collect(doc.Outlines, nodes);
        if (flatIndex < 0 || flatIndex >= nodes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(flatIndex));
        }

        return nodes[flatIndex].Node;
    }

    private static void Collect(PdfOutlineCollection outlines, List<(PdfOutline, PdfOutlineCollection)> into)
    {
        // Outlines enumerates direct children in reading order.
        foreach (var child in outlines)
        {
            // The parent is recorded before recursing, so A with children A1 and A2, then B,
            // yields indexes A=0, A1=1, A2=2, B=3.
            into.Add((child, outlines));
            Collect(child.Outlines, into);
        }
    }

    private static PdfDocument Open(byte[] pdf)
    {
        // The stream is not writable, so edits cannot touch the caller's array, and Modify mode
        // permits saving.
        return PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
    }

    private static byte[] Save(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        // False keeps the stream open, so ToArray can still read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
