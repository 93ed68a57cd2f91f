namespace PeDeF.Core;

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

/// <summary>
/// Shared isolation step for extraction (split) and rearrangement
/// (reorder): after the pages alone are kept, the catalogue can still
/// point at pages that are no longer part of the document, e.g. via its
/// /Outlines or /Names trees. This cuts those foreign leaves — foreign
/// pages themselves and destination arrays pointing at them. Then each
/// page prunes its Resources down to the XObjects its own content stream
/// actually draws.
/// </summary>
internal static class PdfPageIsolation
{
    public static void Isolate(PdfDocument doc)
    {
        var pageIds = new HashSet<PdfObjectID>();
        foreach (PdfPage page in doc.Pages)
        {
            var pageRef = page.Reference;
            if (pageRef != null)
            {
                pageIds.Add(pageRef.ObjectID);
            }
        }

        // One visited set for the whole walk means each indirect object is entered once, which
        // also stops loops through back links such as /Parent or /Prev.
        CutForeignPages(doc.Internals.Catalog, pageIds, []);

        // Pruning runs after the cut and looks only at what each page's own content stream draws.
        foreach (PdfPage page in doc.Pages)
        {
            PruneUnusedXObjects(doc, page);
        }
    }

    /// <summary>
    /// Walks the catalogue tree and removes every value that points at a
    /// page leaf not kept by the new document respectively rewrites array
    /// elements holding one to PdfNull.
    /// </summary>
    private static void CutForeignPages(PdfItem item, HashSet<PdfObjectID> pages, HashSet<PdfObjectID> visited)
    {
        if (item is PdfDictionary dict)
        {
            foreach (string key in dict.Elements.Keys.ToList())
            {
                PdfItem child = dict.Elements[key];
                // An entry pointing at a removed page, or at a destination on one, is dropped and
                // never followed, so the walk never enters a removed page.
                if (IsForeignPage(child, pages) || IsForeignDestination(child, pages))
                {
                    dict.Elements.Remove(key);
                    continue;
                }

                Follow(child, pages, visited);
            }
        }
        else if (item is PdfArray array)
        {
            for (int i = 0; i < array.Elements.Count; i++)
            {
                PdfItem element = array.Elements[i];
                // Arrays test only the element itself: a destination array reached here keeps its
                // shape with the page slot nulled, so [removedPage /Fit] becomes [null /Fit].
                if (IsForeignPage(element, pages))
                {
                    array.Elements[i] = PdfNull.Value; // keep array indices valid
                    continue;
                }

                Follow(element, pages, visited);
            }
        }
    }

    private static void Follow(PdfItem value, HashSet<PdfObjectID> pages, HashSet<PdfObjectID> visited)
    {
        if (value is PdfReference reference)
        {
            // Add runs first so a reference already seen is skipped; a reference without a
            // resolved value is skipped as well.
            if (visited.Add(reference.ObjectID) && reference.Value is { } target)
            {
                CutForeignPages(target, pages, visited);
            }
        }
        else if (value is PdfDictionary or PdfArray)
        {
            CutForeignPages(value, pages, visited);
        }
    }

    /// <summary>
    /// An explicit destination array ([pageRef /Fit] or similar) whose
    /// first element is a foreign page — such an entry is removed from
    /// its dictionary rather than nulled.
    /// </summary>
    private static bool IsForeignDestination(PdfItem value, HashSet<PdfObjectID> pages)
    {
        // Destinations may be written inline or as an indirect array; both forms are checked.
        PdfArray? array = value is PdfReference wrapped
            ? wrapped.Value as PdfArray
            : value as PdfArray;
        // An empty array never counts as a destination.
        return array?.Elements is { Count: > 0 } elements && IsForeignPage(elements[0], pages);
    }

    private static bool IsForeignPage(PdfItem value, HashSet<PdfObjectID> pages)
    {
        // A page is recognised by /Type /Page behind a reference; one whose object ID is in the
        // kept set is left alone.
        return value is PdfReference reference
            && reference.Value is PdfDictionary dict
            && dict.Elements.GetName("/Type") == "/Page"
            && !pages.Contains(reference.ObjectID);
    }

    private static void PruneUnusedXObjects(PdfDocument doc, PdfPage page)
    {
        if (page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject") is not { } xobjects)
        {
            return;
        }

        HashSet<string> drawn;
        try
        {
            drawn = [];
            // Do operands, such as /Im1, carry the same leading slash as the /XObject keys, so
            // they can be compared directly.
            CollectDrawnNames(ContentReader.ReadContent(page), drawn);
        }
        catch (ContentReaderException)
        {
            return; // broken content stream: retain everything
        }

        // When every entry is drawn, the page is left untouched and no new objects are created.
        if (xobjects.Elements.Keys.All(drawn.Contains))
        {
            return; // everything is in use
        }

        // New dictionaries are built instead of removing keys in place, so a Resources or XObject
        // dictionary shared with other pages keeps its entries for them.
        var prunedXObjects = new PdfDictionary(doc);
        foreach (string key in xobjects.Elements.Keys.Where(drawn.Contains))
        {
            prunedXObjects.Elements[key] = xobjects.Elements[key];
        }

        var prunedResources = new PdfDictionary(doc);
        if (page.Elements.GetDictionary("/Resources") is { } resources)
        {
            foreach (string key in resources.Elements.Keys)
            {
                prunedResources.Elements[key] = resources.Elements[key];
            }
        }

        // Only /XObject is replaced; fonts and other resources are carried over unchanged.
        prunedResources.Elements["/XObject"] = prunedXObjects;
        page.Elements["/Resources"] = prunedResources;
    }

    /// <summary>
    /// Nested sequences are searched as well; only Do operators whose first operand is a name
    /// count.
    /// </summary>
    private static void CollectDrawnNames(CSequence sequence, HashSet<string> into)
    {
        foreach (CObject obj in sequence)
        {
            if (obj is COperator op && op.OpCode?.OpCodeName == OpCodeName.Do && op.Operands.Count > 0 && op.Operands[0] is CName name)
            {
                into.Add(name.Name);
            }
            else if (obj is CSequence inner)
            {
                CollectDrawnNames(inner, into);
            }
        }
    }
}
