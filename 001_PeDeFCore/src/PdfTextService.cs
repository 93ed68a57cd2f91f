using System.Collections.Concurrent;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace PeDeF.Core;

/// <summary>Ein Wort mit seiner Lage, normiert (0..1 der Seite, Ursprung oben links).</summary>
public readonly record struct TextWord(string Text, double X, double Y, double Width, double Height);

/// <summary>Eine Textzeile mit Lage, normiert (0..1 der Seite, Ursprung oben links), und Schriftgröße in Punkten.</summary>
public readonly record struct TextLine(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double FontSize);

/// <summary>
/// Liest den Text eines PDFs mit PdfPig: Wörter, Zeilen, Suchtreffer, Lesezeichen und reinen Text.
/// Alle Lagen sind normiert (0..1 der sichtbaren Seite, Ursprung oben links, über <see cref="PageSpace"/>).
/// </summary>
public sealed class PdfTextService
{
    public IReadOnlyList<TextWord> GetWords(byte[] pdf, int pageIndex)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        var page = document.GetPage(pageIndex + 1);
        return WordsOf(page, Shown(page));
    }

    /// <summary>
    /// Fasst Wörter, deren Mitten quer zur Schrift nahe beieinander liegen, zu Zeilen zusammen, jede
    /// Schriftrichtung für sich und in ihrer Leserichtung: aufrecht von oben nach unten, in der Zeile
    /// von links nach rechts. Die Schriftgröße bleibt hier 0 (unbekannt).
    /// </summary>
    public static IReadOnlyList<TextLine> GroupIntoLines(IEnumerable<TextWord> words)
        => Group(words).Select(line => ToLine(line)).ToList();

    public TextLine? FindLineAt(byte[] pdf, int pageIndex, double x, double y)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        var page = document.GetPage(pageIndex + 1);
        var space = Shown(page);
        foreach (var line in Group(WordsOf(page, space)))
        {
            var found = ToLine(line);
            if (x < found.X || x > found.X + found.Width || y < found.Y || y > found.Y + found.Height) continue;
            // Die Schriftgröße der Zeile: die häufigste Buchstabengröße in ihrem Kasten.
            var sizes = page.Letters
                .Where(l => line.Any(w => Contains(w, space.ToNormalized(l.BoundingBox.Centroid.X, l.BoundingBox.Centroid.Y))))
                .Select(l => Math.Round(l.PointSize, 1))
                .ToList();
            double size = sizes.Count == 0 ? 0 : sizes.GroupBy(s => s).OrderByDescending(g => g.Count()).First().Key;
            return found with { FontSize = size };
        }
        return null;
    }

    /// <summary>
    /// Wie die meisten Wörter, deren Mitte im normierten Bereich liegt, auf der gezeigten Seite gedreht
    /// sind, in Grad im Uhrzeigersinn (0, 90, 180, 270); ohne Wörter 0.
    /// </summary>
    internal int TurnIn(byte[] pdf, int pageIndex, double x, double y, double width, double height)
        => GetWords(pdf, pageIndex)
            .Where(w => Contains(new TextWord("", x, y, width, height), (w.X + w.Width / 2, w.Y + w.Height / 2)))
            .GroupBy(TurnOf).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() switch
        {
            TextOrientation.Rotate90 => 90,
            TextOrientation.Rotate180 => 180,
            TextOrientation.Rotate270 => 270,
            _ => 0,
        };

    /// <summary>Sucht ohne Rücksicht auf Groß-/Kleinschreibung in jeder Zeile; ein Treffer darf Wörter überspannen.</summary>
    public IReadOnlyList<TextMatch> Search(byte[] pdf, string query)
    {
        var matches = new List<TextMatch>();
        if (string.IsNullOrWhiteSpace(query)) return matches;
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        for (int i = 0; i < document.NumberOfPages; i++)
        {
            foreach (var line in Group(WordsOf(document.GetPage(i + 1))))
            {
                // Zeilentext mit dem Anfang jedes Wortes darin, um Treffer auf Wörter abzubilden.
                var starts = new List<int>();
                var text = new System.Text.StringBuilder();
                foreach (var word in line)
                {
                    if (text.Length > 0) text.Append(' ');
                    starts.Add(text.Length);
                    text.Append(word.Text);
                }
                var lineText = text.ToString();
                for (int at = lineText.IndexOf(query, StringComparison.CurrentCultureIgnoreCase); at >= 0;
                     at = lineText.IndexOf(query, at + Math.Max(1, query.Length), StringComparison.CurrentCultureIgnoreCase))
                {
                    int first = starts.FindLastIndex(s => s <= at);
                    int last = starts.FindLastIndex(s => s < at + query.Length);
                    var box = ToLine(line.GetRange(first, last - first + 1));
                    matches.Add(new TextMatch(i, box.X, box.Y, box.Width, box.Height, lineText.Substring(at, query.Length)));
                }
            }
        }
        return matches;
    }

    /// <summary>Die Lesezeichen in Baumreihenfolge mit Zielseite (0-basiert, -1 ohne Seitenziel) und Ebene.</summary>
    public IReadOnlyList<OutlineItem> GetOutline(byte[] pdf)
    {
        var items = new List<OutlineItem>();
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        if (!document.TryGetBookmarks(out var bookmarks)) return items;
        void Walk(IEnumerable<UglyToad.PdfPig.Outline.BookmarkNode> nodes)
        {
            foreach (var node in nodes)
            {
                int page = node is UglyToad.PdfPig.Outline.DocumentBookmarkNode target ? target.PageNumber - 1 : -1;
                items.Add(new OutlineItem(node.Title, page, node.Level));
                Walk(node.Children);
            }
        }
        Walk(bookmarks.Roots);
        return items;
    }

    /// <summary>
    /// Der Text aller Seiten Zeile für Zeile. Größere Lücken zwischen Wörtern (Spalten) werden zu
    /// einem Tabulator, damit <see cref="TextTableService"/> die Spalten trennen kann.
    /// </summary>
    public string ExtractText(byte[] pdf)
    {
        var text = new System.Text.StringBuilder();
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        for (int i = 0; i < document.NumberOfPages; i++)
        {
            var page = document.GetPage(i + 1);
            var sizes = new Dictionary<TextWord, double>();
            foreach (var line in Group(WordsOf(page, Shown(page), sizes)))
            {
                for (int w = 0; w < line.Count; w++)
                {
                    if (w > 0)
                    {
                        // Mehr als eine Schriftgröße Abstand entlang der Zeile gilt als Spaltengrenze,
                        // ein Leerzeichen ist schmaler; beides in Punkten, denn die Lagen sind Anteile
                        // der Seitenbreite (seitwärts laufender Schrift: der Seitenhöhe).
                        var turn = TurnOf(line[w]);
                        var (start, _, _, _) = Frame(line[w], turn);
                        var (before, length, _, _) = Frame(line[w - 1], turn);
                        double gap = (start - (before + length)) * (turn is TextOrientation.Rotate90 or TextOrientation.Rotate270 ? page.Height : page.Width);
                        text.Append(gap > Math.Max(sizes[line[w]], sizes[line[w - 1]]) ? '\t' : ' ');
                    }
                    text.Append(line[w].Text);
                }
                text.Append('\n');
            }
            text.Append('\n');
        }
        return text.ToString();
    }

    /// <summary>
    /// PdfPig already places letters on the page as shown: turned by /Rotate, measured from the
    /// visible box's lower left corner, within the shown width and height.
    /// </summary>
    private static PageSpace Shown(Page page) => new(0, 0, page.Width, page.Height, 0);

    private static List<TextWord> WordsOf(Page page) => WordsOf(page, Shown(page));

    /// <summary>
    /// Die Richtung der gedrehten Wörter, wie sie zuletzt gelesen wurden (aufrechte fehlen), denn ein
    /// <see cref="TextWord"/> trägt sie nicht und <see cref="GroupIntoLines"/> bekommt nur Wörter.
    /// </summary>
    private static readonly ConcurrentDictionary<TextWord, TextOrientation> Turns = new();

    private static TextOrientation TurnOf(TextWord word) => Turns.GetValueOrDefault(word, TextOrientation.Horizontal);

    /// <param name="sizes">Nimmt, wenn angegeben, die Schriftgröße jedes Wortes in Punkten auf.</param>
    private static List<TextWord> WordsOf(Page page, PageSpace space, Dictionary<TextWord, double>? sizes = null)
    {
        var words = new List<TextWord>();
        // PdfPig's default extractor reads only across the page; words that run sideways or upside
        // down on a turned page stay whole with the nearest-neighbour extractor.
        var across = page.Letters.ToLookup(l => l.TextOrientation == TextOrientation.Horizontal);
        foreach (Word word in UglyToad.PdfPig.Util.DefaultWordExtractor.Instance.GetWords(across[true].ToList())
                     .Concat(NearestNeighbourWordExtractor.Instance.GetWords(across[false].ToList())))
        {
            if (string.IsNullOrWhiteSpace(word.Text)) continue;
            PdfRectangle box = word.BoundingBox;
            var (x, y, w, h) = space.ToNormalizedRect(box.Left, box.Bottom, box.Right, box.Top);
            words.Add(new TextWord(word.Text, x, y, w, h));
            if (word.TextOrientation != TextOrientation.Horizontal) Turns[words[^1]] = word.TextOrientation;
            if (sizes != null) sizes[words[^1]] = word.Letters.Max(l => l.PointSize);
        }
        return words;
    }

    private static bool Contains(TextWord word, (double X, double Y) point)
        => point.X >= word.X && point.X <= word.X + word.Width && point.Y >= word.Y && point.Y <= word.Y + word.Height;

    private static List<List<TextWord>> Group(IEnumerable<TextWord> words)
    {
        var lines = new List<List<TextWord>>();
        // Jede Schriftrichtung bildet eigene Zeilen, gemessen in ihrem eigenen Rahmen (Frame).
        foreach (var direction in words.GroupBy(TurnOf))
        {
            int first = lines.Count;
            foreach (var word in direction.OrderBy(w => Frame(w, direction.Key).Across))
            {
                var (_, _, centre, height) = Frame(word, direction.Key);
                // Ein Wort gehört zur letzten Zeile, wenn seine Mitte innerhalb der halben Höhe von deren Mitte liegt.
                var line = lines.Count > first ? lines[^1] : null;
                if (line != null)
                {
                    double lineCentre = line.Average(w => Frame(w, direction.Key).Across);
                    double tolerance = Math.Max(height, line.Max(w => Frame(w, direction.Key).Height)) / 2;
                    if (Math.Abs(centre - lineCentre) <= tolerance) { line.Add(word); continue; }
                }
                lines.Add([word]);
            }
            foreach (var line in lines.Skip(first)) line.Sort((a, b) => Frame(a, direction.Key).Along.CompareTo(Frame(b, direction.Key).Along));
        }
        return lines;
    }

    /// <summary>
    /// Ein Wort im Rahmen seiner Schrift, wie sie gelesen wird: Anfang und Länge entlang der Zeile,
    /// Mitte und Höhe quer zu ihr; beide Achsen wachsen in Leserichtung. Nach rechts gedrehte Schrift
    /// (Rotate90) läuft nach unten und ihre nächste Zeile steht links, nach links gedrehte läuft nach
    /// oben und ihre nächste Zeile steht rechts, kopfstehende läuft nach links und ihre nächste Zeile
    /// steht darüber.
    /// </summary>
    private static (double Along, double Length, double Across, double Height) Frame(TextWord w, TextOrientation turn) => turn switch
    {
        TextOrientation.Rotate90 => (w.Y, w.Height, -(w.X + w.Width / 2), w.Width),
        TextOrientation.Rotate270 => (-(w.Y + w.Height), w.Height, w.X + w.Width / 2, w.Width),
        TextOrientation.Rotate180 => (-(w.X + w.Width), w.Width, -(w.Y + w.Height / 2), w.Height),
        _ => (w.X, w.Width, w.Y + w.Height / 2, w.Height),
    };

    private static TextLine ToLine(List<TextWord> words)
    {
        double left = words.Min(w => w.X), top = words.Min(w => w.Y);
        double right = words.Max(w => w.X + w.Width), bottom = words.Max(w => w.Y + w.Height);
        return new TextLine(string.Join(" ", words.Select(w => w.Text)), left, top, right - left, bottom - top, 0);
    }
}
