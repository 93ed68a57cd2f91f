/*
 * Turns PDF bytes into new PDF bytes with PdfSharp: AddLinks places link annotations from
 * rectangles given as page fractions, List reads link annotations back in the same fractional
 * form, and Remove drops one of them. Each public method opens its own document from the byte
 * array and writes the result out through Save, so no state is kept between calls. PageSpace
 * converts between fractions and PDF user space in both directions. A target is either a one-based
 * "page:N" or a web address, and LinkInfo.TargetPage turns "page:N" back into a zero-based page.
 * SetTarget chains List, Remove and AddLinks, so it parses the document three times.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>Ein Verweis einer PDF: Bereich 0..1 mit Seitenoberkante oben, ggf. aufgelöstes Ziel.</summary>
public sealed record LinkInfo(int PageIndex, int Index, double X, double Y, double Width, double Height, string Target)
{
    /// <summary>Nullbasierte Zielseite bei einem internen Verweis, sonst keine.</summary>
    public int? TargetPage => Target.StartsWith("page:", StringComparison.Ordinal)
        && int.TryParse(Target.AsSpan(5), out int page) ? page - 1 : null;
}

/// <summary>Bindet PDF-Verweise (Link-Annotationen) ein, listet und entfernt sie wieder.</summary>
public static class PdfLinkService
{
    /// <summary>Fügt der PDF für jede Seite die übergebenen Verweise als Link-Annotationen hinzu.</summary>
    public static byte[] AddLinks(byte[] pdf, IReadOnlyDictionary<int, IReadOnlyList<LinkRect>> links)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(links);

        // An empty dictionary returns the caller's own array, not a copy.
        if (links.Count == 0)
            return pdf;

        using var doc = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        foreach ((int pageIndex, IReadOnlyList<LinkRect> rects) in links)
        {
            // Page keys outside the document are skipped silently rather than rejected.
            if (pageIndex < 0 || pageIndex >= doc.PageCount)
                continue;

            var page = doc.Pages[pageIndex];
            var space = PageSpace.Of(page);
            foreach (LinkRect rect in rects)
            {
                // Both edges are clamped before the size is derived, so a rectangle reaching past
                // the page is cut off. For example, X=0.9 and Width=0.3 give left 0.9, right 1.0
                // and width 0.1.
                double left = Math.Clamp(rect.X, 0, 1);
                double top = Math.Clamp(rect.Y, 0, 1);
                var (x1, y1, x2, y2) = space.ToUserRect(
                    left, top,
                    Math.Clamp(rect.X + rect.Width, 0, 1) - left,
                    Math.Clamp(rect.Y + rect.Height, 0, 1) - top);
                // Rectangles under one user-space unit in either direction are dropped, including
                // those whose size became zero or negative after clamping.
                if (x2 - x1 < 1 || y2 - y1 < 1)
                    continue;

                var position = new PdfRectangle(new XPoint(x1, y1), new XPoint(x2, y2));
                // Only "page:N" targets with N in 1..PageCount become document links, which take a
                // one-based page number. Every other target goes through NormalizeUrl as a web
                // address.
                var link = TryParsePageTarget(rect.Target, doc.PageCount, out int targetPage)
                    ? page.AddDocumentLink(position, targetPage + 1)
                    : page.AddWebLink(position, NormalizeUrl(rect.Target));
                Frame(doc, link, x2 - x1, y2 - y1);
            }
        }

        return Save(doc);
    }

    /// <summary>Gibt dem Verweis einen Rahmen mit eigenem Erscheinungsbild.</summary>
    private static void Frame(PdfDocument doc, PdfDictionary link, double width, double height)
    {
        // /Border [0 0 1] means no rounded corners and a border width of 1.
        var border = new PdfArray(doc);
        foreach (int value in new[] { 0, 0, 1 })
            border.Elements.Add(new PdfInteger(value));
        link.Elements["/Border"] = border;

        var coloring = new PdfArray(doc);
        // The RGB fractions are rounded to three places, giving 0.145, 0.388 and 0.922. They match
        // the pen colour drawn into the appearance below.
        foreach (double value in new[] { 37d / 255, 99d / 255, 235d / 255 })
            coloring.Elements.Add(new PdfReal(Math.Round(value, 3)));
        link.Elements["/C"] = coloring;

        // The rectangle is inset by half the pen width so the 1-unit stroke stays inside the form.
        // Math.Max keeps the size from going negative.
        var resources = AppearanceBuilder.Build(doc, width, height, gfx =>
            gfx.DrawRectangle(new XPen(XColor.FromArgb(255, 37, 99, 235), 1), 0.5, 0.5,
                Math.Max(0, width - 1), Math.Max(0, height - 1)));
        var normal = new PdfDictionary(doc);
        normal.Elements["/N"] = resources.Reference!;
        link.Elements["/AP"] = normal;
    }

    /// <summary>Listet alle Verweise einer PDF in Dokumentreihenfolge auf.</summary>
    public static IReadOnlyList<LinkInfo> List(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);

        using var doc = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.ReadOnly);
        // Maps page object numbers to zero-based page indices so that destinations pointing at
        // page objects can be resolved in TargetOf.
        var pageOf = new Dictionary<int, int>();
        for (int p = 0; p < doc.PageCount; p++)
            if (doc.Pages[p].Reference is { } reference)
                pageOf[reference.ObjectNumber] = p;

        var result = new List<LinkInfo>();
        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            if (DerefArray(page.Elements["/Annots"]) is not { } annots)
                continue;

            var space = PageSpace.Of(page);
            // i counts every entry in /Annots, not only links. That makes LinkInfo.Index the
            // position Remove and LinkAt expect.
            for (int i = 0; i < annots.Elements.Count; i++)
            {
                if (Deref(annots.Elements[i]) is not { } annot
                    || annot.Elements.GetName("/Subtype") != "/Link"
                    || !annot.Elements.ContainsKey("/Rect"))
                    continue;

                PdfRectangle rect = annot.Elements.GetRectangle("/Rect");
                // /Rect may list its corners in any order, so min and max pick the lower-left and
                // upper-right corners before normalising.
                var (x, y, w, h) = space.ToNormalizedRect(
                    Math.Min(rect.X1, rect.X2), Math.Min(rect.Y1, rect.Y2),
                    Math.Max(rect.X1, rect.X2), Math.Max(rect.Y1, rect.Y2));
                result.Add(new LinkInfo(p, i, x, y, w, h, TargetOf(annot, pageOf)));
            }
        }

        return result;
    }

    /// <summary>Interne Zielseite <c>page:N</c> oder die Internetadresse, sonst leer.</summary>
    private static string TargetOf(PdfDictionary annot, Dictionary<int, int> pageOf)
    {
        PdfItem? destination = annot.Elements["/Dest"];
        // An /A action takes precedence over /Dest. A URI action returns its address directly, and
        // any other action supplies its /D entry as the destination.
        if (Deref(annot.Elements["/A"]) is { } action)
        {
            if (action.Elements.GetName("/S") == "/URI")
                return action.Elements.GetString("/URI");
            destination = action.Elements["/D"];
        }
        if (DerefArray(destination) is { } dest && dest.Elements is { Count: > 0 })
        {
            // The first element of a destination array is either a page object, looked up via
            // pageOf, or a plain page index. Both are reported one-based. Named destinations fall
            // through to the empty result.
            if (dest.Elements[0] is PdfReference pageRef && pageOf.TryGetValue(pageRef.ObjectNumber, out int page))
                return $"page:{page + 1}";
            if (dest.Elements[0] is PdfInteger pageIndex)
                return $"page:{pageIndex.Value + 1}";
        }
        return string.Empty;
    }

    /// <summary>Entfernt den nullbasierten Verweis <paramref name="index"/> auf der Seite.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Es gibt keinen solchen Verweis.</exception>
    public static byte[] Remove(byte[] pdf, int pageIndex, int index)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
        (PdfArray annots, _) = LinkAt(doc, pageIndex, index);
        // Removing the entry shifts every later annotation on the page down by one index.
        annots.Elements.RemoveAt(index);
        return Save(doc);
    }

    /// <summary>Setzt das Ziel eines Verweises neu (Seite als <c>page:N</c> oder Internetadresse).</summary>
    public static byte[] SetTarget(byte[] pdf, int pageIndex, int index, string target)
    {
        // Listing first gives a not-found error before anything is changed, and supplies the old
        // rectangle in fractional form.
        LinkInfo link = List(pdf).FirstOrDefault(l => l.PageIndex == pageIndex && l.Index == index)
            ?? throw new ArgumentOutOfRangeException(nameof(index), Loc.T("Verweis nicht gefunden."));

        var remaining = Remove(pdf, pageIndex, index);
        // The link is re-added with the new target and a fresh frame. It is appended through
        // AddLinks, so its index on the page may change.
        return AddLinks(remaining, new Dictionary<int, IReadOnlyList<LinkRect>>
        {
            [pageIndex] = [new LinkRect(link.X, link.Y, link.Width, link.Height, target)],
        });
    }

    private static (PdfArray Annots, PdfDictionary Annot) LinkAt(PdfDocument doc, int pageIndex, int index)
    {
        // The index must point at a link annotation, not just at any entry in /Annots.
        if (pageIndex >= 0 && pageIndex < doc.PageCount
            && DerefArray(doc.Pages[pageIndex].Elements["/Annots"]) is { } annots
            && index >= 0 && index < annots.Elements.Count
            && Deref(annots.Elements[index]) is { } annot
            && annot.Elements.GetName("/Subtype") == "/Link")
            return (annots, annot);

        throw new ArgumentOutOfRangeException(nameof(index), Loc.T("Verweis nicht gefunden."));
    }

    /// <summary>Löst eine indirekte Referenz zum Dictionary auf.</summary>
    private static PdfDictionary? Deref(PdfItem? item)
    {
        // Resolves an indirect reference to a dictionary. A direct dictionary is returned as is,
        // and anything else gives null.
        return item is PdfReference { Value: PdfDictionary } reference ? (PdfDictionary)reference.Value : item as PdfDictionary;
    }

    private static PdfArray? DerefArray(PdfItem? item)
    {
        return item is PdfReference { Value: PdfArray } reference ? (PdfArray)reference.Value : item as PdfArray;
    }

    private static byte[] Save(PdfDocument doc)
    {
        using var output = new MemoryStream();
        doc.Save(output);
        return output.ToArray();
    }

    /// <summary>Erkennt ein internes Ziel <c>page:N</c> im gültigen Seitenbereich.</summary>
    private static bool TryParsePageTarget(string target, int pageCount, out int zeroBasedPage)
    {
        zeroBasedPage = 0;
        // The "page:" prefix is accepted in any letter case here.
        if (!target.StartsWith("page:", StringComparison.OrdinalIgnoreCase))
            return false;
        // For example, "page:3" in a five-page document yields 2, while "page:0" or "page:6"
        // yields false.
        if (int.TryParse(target.AsSpan(5), out int page) && page is >= 1 && page <= pageCount)
        {
            zeroBasedPage = page - 1;
            return true;
        }
        return false;
    }

    /// <summary>Ergänzt https, falls weder Schema noch mailto angegeben ist.</summary>
    private static string NormalizeUrl(string target)
    {
        string value = target.Trim();
        return value.Contains("://", StringComparison.Ordinal)
            || value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                ? value
                : "https://" + value;
    }
}
