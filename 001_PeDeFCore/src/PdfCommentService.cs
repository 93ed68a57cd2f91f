/*
 * Stores drawn comments as real PDF annotations. Every public method takes PDF bytes, opens a
 * modifiable copy, edits a page's /Annots array and returns freshly saved bytes. Add creates the
 * dictionary: Describe writes the subtype, colour, border, kind-specific geometry and a JSON
 * payload of the original points under a private key, then ApplyAppearance draws the shape into a
 * form XObject and sizes /Rect to the drawn extent. List reads comments back, rebuilding each
 * shape from that payload. Delete, SetBounds and Update address a comment by page and raw /Annots
 * position, so an index is only valid for the bytes it was listed from. Flatten paints normal
 * appearances into the page content and drops the annotations.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Kommentare als echte PDF-Annotationen. Die Zeichnung steht im <c>/AP</c>-Erscheinungsbild
/// jeder Annotation [12.5.5], das von PDF-Renderern gezeichnet wird.
/// </summary>
public static class PdfCommentService
{
    /// <summary>
    /// Private dictionary key holding the JSON payload. Add and Update write it, ShapeOf reads it
    /// back, and SetBounds rewrites it.
    /// </summary>
    private const string PayloadKey = "/PeDeFShape"; // Eigener Schlüssel im Annotationswörterbuch
    /// <summary>
    /// The same options are used to serialize and deserialize, so the payload round-trips. Payload
    /// is a positional record, so its data travels through properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = false };

    /// <summary>
    /// Fails if the shape has no points or if pageIndex is out of range. It never changes the input
    /// array. The new annotation is appended last in /Annots, so its List index equals the previous
    /// entry count on that page.
    /// </summary>
    public static byte[] Add(byte[] pdf, int pageIndex, Annotation shape, string author,
                             string? contents = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentNullException.ThrowIfNull(shape);
        if (shape.Points.Count == 0) throw new ArgumentException(Loc.T("Der Kommentar hat keine Punkte."), nameof(shape));

        using var doc = Open(pdf);
        var page = PageAt(doc, pageIndex);
        var space = PageSpace.Of(page);

        // Das Wörterbuch muss zum Dokument gehören, bevor es referenziert wird [7.3.8]
        var annot = new PdfDictionary(doc);
        doc.Internals.AddObject(annot);
        annot.Elements.SetName("/Type", "/Annot");
        annot.Elements.SetInteger("/F", 4); // Print
        annot.Elements["/P"] = page.Reference;
        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each annotation a unique
        // name.
        annot.Elements["/NM"] = new PdfString(Guid.NewGuid().ToString("N"));
        annot.Elements["/T"] = new PdfString(author, PdfStringEncoding.Unicode);
        // Falls back from the explicit contents to the shape's text and then to an empty string,
        // so /Contents is always present.
        annot.Elements["/Contents"] = new PdfString(contents ?? shape.Text ?? string.Empty,
                                                    PdfStringEncoding.Unicode);
        Describe(doc, annot, space, shape);
        ApplyAppearance(doc, annot, space, shape);
        Touch(annot);

        // create: true builds a missing /Annots array; this is the only caller that may create
        // one, so the result is never null here.
        AnnotsOf(doc, page, create: true)!.Elements.Add(annot.Reference!);
        return Save(doc);
    }

    /// <summary>
    /// Anmerkungstyp, Geometrie und Metadaten [12.5.6.1–12.5.6.12], in PDF-Benutzerkoordinaten.
    /// </summary>
    private static void Describe(PdfDocument doc, PdfDictionary annot,
                                 PageSpace space, Annotation shape)
    {
        // Highlight shares /Ink with freehand strokes, and every kind not listed becomes /Stamp.
        // The payload keeps the exact kind, so nothing is lost when reading it back.
        annot.Elements.SetName("/Subtype", shape.Kind switch
        {
            AnnotationKind.Ink => "/Ink",
            AnnotationKind.Highlight => "/Ink",
            AnnotationKind.Rectangle => "/Square",
            AnnotationKind.Ellipse => "/Circle",
            AnnotationKind.Line or AnnotationKind.Arrow => "/Line",
            AnnotationKind.Text or AnnotationKind.TextBox => "/FreeText",
            AnnotationKind.Note => "/Text",
            AnnotationKind.Underline => "/Underline",
            AnnotationKind.Strikethrough => "/StrikeOut",
            AnnotationKind.AreaHighlight => "/Highlight",
            _ => "/Stamp"
        });

        // The colour is parsed with alpha 1; opacity is carried on its own and written to /CA only
        // when below 1, so a missing /CA means fully opaque.
        var color = AnnotationPainter.ParseColor(shape.ColorHex, 1);
        // Channels are scaled from 0–255 to 0–1 and rounded by Numbers, e.g. RGB 255,128,0 becomes
        // [1 0.502 0].
        annot.Elements["/C"] = Numbers(doc, color.R / 255d, color.G / 255d, color.B / 255d);
        if (shape.Opacity < 1) annot.Elements.SetReal("/CA", shape.Opacity);   // Deckkraft [12.5.2]

        var border = new PdfDictionary(doc);                                   // Strichart [12.5.4]
        border.Elements.SetReal("/W", shape.Width);
        annot.Elements["/BS"] = border;

        // Punkte in Benutzerraum-Einheiten
        var user = shape.Points.Select(p => space.ToUser(p.X, p.Y)).Select(u => (X: u.UserX, Y: u.UserY)).ToList();
        switch (shape.Kind)
        {
            // All points form a single stroke: /InkList gets one inner array of interleaved x,y
            // values.
            case AnnotationKind.Ink or AnnotationKind.Highlight:
                var ink = new PdfArray(doc);
                ink.Elements.Add(Numbers(doc, user.SelectMany(p => new[] { p.X, p.Y }).ToArray()));
                annot.Elements["/InkList"] = ink;
                break;

            case AnnotationKind.Line or AnnotationKind.Arrow:
                // Only the first and last points are used, and points in between are ignored. A
                // single point gives a zero-length line.
                annot.Elements["/L"] = Numbers(doc, user[0].X, user[0].Y, user[^1].X, user[^1].Y);
                if (shape.Kind == AnnotationKind.Arrow)
                {
                    var ends = new PdfArray(doc);
                    ends.Elements.Add(new PdfName("/None"));
                    // The /LE pair is (start, end), so the open arrowhead sits at the last point.
                    ends.Elements.Add(new PdfName("/OpenArrow"));
                    annot.Elements["/LE"] = ends;
                }
                break;

            case AnnotationKind.Underline or AnnotationKind.Strikethrough or AnnotationKind.AreaHighlight:
                // Zwei Eckpunkte je Viereck in der erwarteten Reihenfolge [12.5.6.10]
                var quads = new List<double>();
                // Points are read in pairs as opposite corners of a rectangle. A trailing odd
                // point is ignored, and fewer than two points give an empty /QuadPoints.
                for (var i = 0; i + 1 < shape.Points.Count; i += 2)
                {
                    var a = shape.Points[i]; var b = shape.Points[i + 1];
                    // Min and abs make the corner pair order-independent. ToUserRect returns
                    // (left, bottom, right, top) in user space.
                    var (ul, ub, ur, ut) = space.ToUserRect(
                        Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                        Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                    // Each quad is written as top-left, top-right, bottom-left, bottom-right.
                    quads.AddRange(new[] { ul, ut, ur, ut, ul, ub, ur, ub });
                }
                annot.Elements["/QuadPoints"] = Numbers(doc, quads.ToArray());
                // The "AreaHighlight" subject is set only for a single untexted rectangle.
                if (shape.Kind == AnnotationKind.AreaHighlight && shape.Points.Count == 2
                    && shape.Text == null)
                    annot.Elements["/Subj"] = new PdfString("AreaHighlight");
                break;

            // Default appearance string: Helvetica at the font size and a black fill. "0.##" with
            // the invariant culture gives "12" for 12 and "10.13" for 10.126, always with a dot.
            case AnnotationKind.Text:
                annot.Elements.SetName("/IT", "/FreeTextTypeWriter");
                annot.Elements["/DA"] = new PdfString("/Helv " + shape.FontSize.ToString("0.##", CultureInfo.InvariantCulture) + " Tf 0 g");
                break;

            case AnnotationKind.TextBox:
                annot.Elements["/DA"] = new PdfString("/Helv " + shape.FontSize.ToString("0.##", CultureInfo.InvariantCulture) + " Tf 0 g");
                break;

            case AnnotationKind.Note:
                annot.Elements.SetName("/Name", "/Comment");
                break;

            case AnnotationKind.Stamp:
                annot.Elements["/Subj"] = new PdfString("Stamp");
                break;

            case AnnotationKind.Image:
                annot.Elements["/Subj"] = new PdfString("Image");
                break;

            case AnnotationKind.Symbol:
                annot.Elements["/Subj"] = new PdfString("FormControl");
                break;
        }

        // Nutzlast in Seitenkoordinaten: Stift, Farbe und Stärke tragen Annotationen normalerweise
        // nicht in nutzbarer Form, ohne sie ginge die Bearbeitbarkeit nach dem Schließen verloren
        var payload = new Payload(shape.Kind,
            shape.Points.SelectMany(p => new[] { p.X, p.Y }).ToArray(),
            shape.ColorHex, shape.Width, shape.Opacity, shape.Text, shape.FontSize,
            shape.FontFamily);
        // Update calls Describe again, so this overwrites any earlier payload along with the other
        // keys set above.
        annot.Elements[PayloadKey] = new PdfString(
            JsonSerializer.Serialize(payload, Json), PdfStringEncoding.Unicode);
    }

    /// <summary>
    /// Erscheinungsbild [12.5.5] aus prozeduralem Inhalt erzeugen, begrenzt auf die
    /// tatsächliche Ausdehnung der Zeichnung.
    /// </summary>
    private static void ApplyAppearance(PdfDocument doc, PdfDictionary annot,
                                        PageSpace space, Annotation shape)
    {
        // The drawing is laid out in the page's visual (reading-direction) size. Rotation is
        // undone afterwards through /Matrix.
        double vw = space.VisualWidth, vh = space.VisualHeight;
        var (form, box) = AppearanceBuilder.Build(doc, vw, vh,
            gfx =>
            {
                // Bounds is measured before Draw runs, and that measurement is what the callback
                // returns as the box.
                var after = AnnotationPainter.Bounds(gfx, shape, vw, vh);
                AnnotationPainter.Draw(gfx, shape, vw, vh);
                return after;
            });

        if (space.Rotation != 0)
        {
            // Die Form ist in Leserichtung gezeichnet; die Matrix dreht sie passend zur
            // Seitendrehung in den Benutzerraum.
            var (na, nd) = space.Rotation switch
            {
                90 => (0d, 1d), 180 => (-1d, 0d), _ => (0d, -1d)
            };
            // Matrix [na nd -nd na 0 0]. For 90 this is [0 1 -1 0 0 0], mapping (x,y) to (-y,x).
            // 180 gives [-1 0 0 -1 0 0]. Any other nonzero rotation is treated as 270, giving [0
            // -1 1 0 0 0].
            form.Elements["/Matrix"] = Numbers(doc, na, nd, -nd, na, 0, 0);
        }
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = form.Reference!;
        annot.Elements["/AP"] = ap;

        // The box is in visual units; dividing by vw and vh normalises it for ToUserRect. For
        // example, a box left of 150 on a 600-wide view gives 0.25, so /Rect hugs the drawn
        // pixels, not the raw points.
        var (left, bottom, right, top) = space.ToUserRect(box.Left / vw, box.Top / vh,
                                                          box.Width / vw, box.Height / vh);
        annot.Elements["/Rect"] = Numbers(doc, left, bottom, right, top);
    }

    /// <summary>Alle Kommentare eines Dokuments, mit Index für die spätere Bearbeitung.</summary>
    public static IReadOnlyList<CommentInfo> List(byte[] pdf)
    {
        // Opened for import only. Nothing is saved, and the input bytes stay untouched.
        using var doc = PdfReader.Open(new MemoryStream(pdf, writable: false),
                                       PdfDocumentOpenMode.Import);
        var result = new List<CommentInfo>();
        for (int p = 0; p < doc.PageCount; p++)
        {
            var page = doc.Pages[p];
            var annots = AnnotsOf(doc, page, create: false);
            if (annots == null) continue;
            var space = PageSpace.Of(page);
            // i counts every /Annots entry, including links and widgets that are skipped. It is
            // therefore the raw position that Delete, SetBounds and Update expect.
            for (int i = 0; i < annots.Elements.Count; i++)
            {
                var annot = Resolve(annots.Elements[i]);
                if (annot == null || !IsComment(annot)) continue;
                var r = annot.Elements.GetRectangle("/Rect");
                // /Rect may list its corners in either order, so min and max sort them before
                // normalising.
                var (x, y, w, h) = space.ToNormalizedRect(
                    Math.Min(r.X1, r.X2), Math.Min(r.Y1, r.Y2),
                    Math.Max(r.X1, r.X2), Math.Max(r.Y1, r.Y2));
                // The subtype is reported without its slash, e.g. "Square". The shape is null for
                // annotations without a readable payload.
                result.Add(new CommentInfo(
                    p, i,
                    annot.Elements.GetName("/Subtype").TrimStart('/'),
                    annot.Elements.GetString("/T"),
                    annot.Elements.GetString("/Contents"),
                    ColorOf(annot),
                    DateOf(annot),
                    x, y, w, h,
                    ShapeOf(annot)));
            }
        }
        return result;
    }

    /// <summary>Verknüpfungen, Bedienfelder und Popups gehören nicht hierher.</summary>
    private static bool IsComment(PdfDictionary annot) =>
        annot.Elements.GetName("/Subtype") is not ("/Link" or "/Widget" or "/Popup" or "");

    /// <summary>
    /// Only a three-component /C is read as RGB. A missing array or one with any other count gives
    /// the fallback yellow.
    /// </summary>
    private static string ColorOf(PdfDictionary annot)
    {
        var c = annot.Elements.GetArray("/C");
        // Rounds to the nearest step and clamps, e.g. 0.502 × 255 = 128.01 becomes 128, written as
        // "80".
        static int Channel(PdfArray a, int i) =>
            (int)Math.Clamp(Math.Round(a.Elements.GetReal(i) * 255), 0, 255);
        return c?.Elements is { Count: 3 } e
            ? $"#{Channel(c, 0):X2}{Channel(c, 1):X2}{Channel(c, 2):X2}"
            : "#FFE000";
    }

    /// <summary>Änderungszeitpunkt; D:JJJJMMTThhmmss mit optionalem Offset [7.9.4]</summary>
    private static DateTime? DateOf(PdfDictionary annot)
    {
        // Only the first 14 digits after an optional "D:" are parsed. Any time-zone offset is
        // ignored, and shorter strings give null.
        string m = annot.Elements.GetString("/M");
        if (m.StartsWith("D:", StringComparison.Ordinal)) m = m[2..];
        return m.Length >= 14 && DateTime.TryParseExact(
            m[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var moment)
            ? moment : null;
    }

    /// <summary>
    /// Geometrie in Seitenkoordinaten, wiederhergestellt aus der Nutzlast. Anmerkungen mit
    /// Punktlisten lassen sich ohne sie nicht zuverlässig umformen, da /Rect nur die durch
    /// die Zeichenbreite aufgeblähte Umhüllende beschreibt.
    /// </summary>
    private static Annotation? ShapeOf(PdfDictionary annot)
    {
        // Returns null when there is no payload, when the JSON is malformed, or when it holds
        // fewer than one point or an odd number of values. Other exceptions are not caught.
        var raw = annot.Elements.GetString(PayloadKey);
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            var data = JsonSerializer.Deserialize<Payload>(raw, Json);
            if (data == null || data.Points.Length < 2 || data.Points.Length % 2 != 0) return null;
            var pts = new List<InkPoint>(data.Points.Length / 2);
            for (int i = 0; i < data.Points.Length; i += 2)
                pts.Add(new InkPoint(data.Points[i], data.Points[i + 1]));
            return new Annotation(data.Kind, pts, data.Color, data.Width, data.Opacity,
                                  data.Text, data.FontSize, null, data.FontFamily);
        }
        catch (JsonException) { return null; }
    }

    /// <param name="Points">Kommentarpunkte in Seitenkoordinaten, x/y abwechselnd.</param>
    private sealed record Payload(AnnotationKind Kind, double[] Points, string Color,
                                  double Width, double Opacity, string? Text, double FontSize,
                                  string? FontFamily = null);

    /// <summary>
    /// Indices outside the array, or pointing at links, widgets, popups or unresolvable entries,
    /// are skipped silently. Without any /Annots the original array is returned unchanged, without
    /// re-saving.
    /// </summary>
    public static byte[] Delete(byte[] pdf, int pageIndex, IReadOnlyCollection<int> indices)
    {
        using var doc = Open(pdf);
        var annots = AnnotsOf(doc, PageAt(doc, pageIndex), create: false);
        if (annots == null) return pdf;
        // Removing from the highest index down keeps the lower indices valid; {1, 3, 3} removes 3
        // and then 1.
        foreach (int i in indices.Distinct().OrderByDescending(i => i))
        {
            if (i < 0 || i >= annots.Elements.Count) continue;
            var candidate = Resolve(annots.Elements[i]);
            if (candidate != null && IsComment(candidate))
                annots.Elements.RemoveAt(i);
        }
        return Save(doc);
    }

    /// <summary>Alle Kommentare entfernen. Bedienfelder und Verknüpfungen bleiben unberührt.</summary>
    public static byte[] DeleteAll(byte[] pdf)
    {
        using var doc = Open(pdf);
        for (int p = 0; p < doc.PageCount; p++)
        {
            var annots = AnnotsOf(doc, doc.Pages[p], create: false);
            if (annots == null) continue;
            // Walks backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = annots.Elements.Count - 1; i >= 0; i--)
            {
                var candidate = Resolve(annots.Elements[i]);
                if (candidate != null && IsComment(candidate))
                    annots.Elements.RemoveAt(i);
            }
        }
        return Save(doc);
    }

    /// <summary>
    /// Umhüllende setzen. Geometrie und Nutzlast werden gemeinsam verschoben, damit sich Kommentar-
    /// manager und späteres Bearbeiten auf denselben Stand beziehen.
    /// </summary>
    public static byte[] SetBounds(byte[] pdf, int pageIndex, int index,
        double x, double y, double width, double height)
    {
        // CommentAt throws unless index points at a comment. x, y, width and height are in the
        // normalised coordinates that List reports.
        using var doc = Open(pdf);
        var page = PageAt(doc, pageIndex);
        var annot = CommentAt(doc, page, index);
        var space = PageSpace.Of(page);

        // The old bounds are read from /Rect, which is the stroke-inflated envelope, so every
        // point is scaled relative to that envelope.
        var rect = annot.Elements.GetRectangle("/Rect");
        double ox = Math.Min(rect.X1, rect.X2), oy = Math.Min(rect.Y1, rect.Y2);
        double oldWidth = Math.Abs(rect.X2 - rect.X1), oldHeight = Math.Abs(rect.Y2 - rect.Y1);
        // A floor of 0.002 keeps the new box from collapsing to zero size and zero scale.
        var (l, b, right, top) = space.ToUserRect(x, y,
            Math.Max(width, 0.002), Math.Max(height, 0.002));
        // For example, an old width of 100 and a new width of 150 give sx = 1.5, so a point 20
        // units right of the old left edge lands 30 units right of l. With a zero old size the
        // scale stays 1 and points only move.
        double sx = oldWidth > 0 ? (right - l) / oldWidth : 1;
        double sy = oldHeight > 0 ? (top - b) / oldHeight : 1;

        (double X, double Y) MovePoint(double px, double py) => (l + (px - ox) * sx, b + (py - oy) * sy);

        // Alle von Punkten abhängigen Geometrien mitziehen. Metriken (FontSize, Line Width) bleiben unverändert.
        foreach (var key in new[] { "/L", "/QuadPoints", "/Vertices" })
        {
            // Flat coordinate arrays are remapped pair by pair, and missing keys are skipped.
            var arr = annot.Elements.GetArray(key);
            if (arr != null) annot.Elements[key] = MapPairs(doc, arr, p => MovePoint(p.X, p.Y));
        }
        var ink = annot.Elements.GetArray("/InkList");
        if (ink != null)
        {
            var strokes = new PdfArray(doc);
            foreach (var item in ink.Elements)
            {
                // Strokes may be direct arrays or references. Entries that resolve to neither are
                // dropped from the rebuilt /InkList.
                var stroke = ResolveArray(item);
                if (stroke != null) strokes.Elements.Add(MapPairs(doc, stroke, p => MovePoint(p.X, p.Y)));
            }
            annot.Elements["/InkList"] = strokes;
        }

        // Payload ist in Seitenkoordinaten gespeichert. Ohne dieselbe
        // Skalierung springt ein Freehand-Kommentar nach dem nächsten Öffnen zurück
        // an die ursprüngliche Position.
        var shape = ShapeOf(annot);
        if (shape != null)
        {
            // The old envelope is converted back to normalised coordinates so the payload points,
            // which use the same space, can be scaled with the requested width and height.
            var (nx0, ny0, nw, nh) =
                space.ToNormalizedRect(ox, oy, ox + oldWidth, oy + oldHeight);
            double kx = nw > 0 ? width / nw : 1;
            double ky = nh > 0 ? height / nh : 1;
            var moved = shape.Points
                .Select(p => new InkPoint(x + (p.X - nx0) * kx, y + (p.Y - ny0) * ky))
                .ToList();
            var payload = new Payload(shape.Kind,
                moved.SelectMany(p => new[] { p.X, p.Y }).ToArray(),
                shape.ColorHex, shape.Width, shape.Opacity, shape.Text, shape.FontSize, shape.FontFamily);
            annot.Elements[PayloadKey] = new PdfString(
                JsonSerializer.Serialize(payload, Json), PdfStringEncoding.Unicode);
        }

        annot.Elements["/Rect"] = Numbers(doc, l, b, right, top);
        Touch(annot);  // gilt jetzt als lokal geändert [12.5.3]
        return Save(doc);
    }

    /// <summary>Text und Farbe ersetzen</summary>
    public static byte[] Update(byte[] pdf, int pageIndex, int index,
                                string? text, string? colorHex)
    {
        // A null text or colorHex keeps the current value. Throws unless index points at a
        // comment.
        using var doc = Open(pdf);
        var page = PageAt(doc, pageIndex);
        var annot = CommentAt(doc, page, index);

        if (text != null) annot.Elements["/Contents"] = new PdfString(text, PdfStringEncoding.Unicode);
        var shape = ShapeOf(annot);
        if (shape != null)
        {
            // Notizen und Symbole behalten ihren gezeichneten Text, nur der Inhalt ändert sich.
            var updated = shape with
            {
                Text = text != null && shape.Kind is not AnnotationKind.Note and not AnnotationKind.Symbol
                    ? text : shape.Text,
                ColorHex = colorHex ?? shape.ColorHex
            };
            // Record equality compares each member, and the points list is the same instance after
            // with, so this is true only when text or colour actually changed. Image comments keep
            // their appearance. Without a payload only /Contents and /M change.
            if (updated != shape && shape.Kind is not AnnotationKind.Image)
            {
                // Erscheinungsbild neu zeichnen. Geometrie und Seitenkoordinaten
                // bleiben unverändert.
                var space = PageSpace.Of(page);
                Describe(doc, annot, space, updated);
                ApplyAppearance(doc, annot, space, updated);
            }
        }
        Touch(annot);
        return Save(doc);
    }

    /// <summary>
    /// Formularfeld- und Kommentar-Erscheinungsbilder in die Seite reduzieren.
    /// pages null verarbeitet alle Seiten; includeFormFields steuert, ob Formularfelder mit reduziert werden.
    /// </summary>
    public static byte[] Flatten(byte[] pdf, IReadOnlyCollection<int>? pages = null,
                                  bool includeFormFields = true)
    {
        // Page numbers outside the document are ignored. The input array is never changed.
        using var doc = Open(pdf);
        bool allPages = pages == null;
        bool anyWidget = false;
        for (int p = 0; p < doc.PageCount; p++)
        {
            if (pages != null && !pages.Contains(p)) continue;
            var page = doc.Pages[p];
            var annots = AnnotsOf(doc, page, create: false);
            if (annots == null) continue;

            // Walking backwards while inserting at the front yields the painting commands in the
            // original array order, so later annotations are drawn on top.
            var paint = new StringBuilder();
            // Von hinten nach vorn, andernfalls verschieben Entfernungen spätere Einträge
            for (int i = annots.Elements.Count - 1; i >= 0; i--)
            {
                var annot = Resolve(annots.Elements[i]);
                if (annot == null) continue;
                string subtype = annot.Elements.GetName("/Subtype");
                bool widget = subtype == "/Widget";

                // Verknüpfungen bleiben immer erhalten, Bedienfelder nur ohne includeFormFields
                if (subtype == "/Link" || (widget && !includeFormFields)) continue;

                // Popups und versteckte Annotationen (Hidden) werden entfernt, aber nicht gezeichnet
                if (subtype != "/Popup" && (annot.Elements.GetInteger("/F") & 2) == 0)
                {
                    // Bit value 2 of /F is the Hidden flag. Popups and hidden entries are removed
                    // without being painted, and entries without a usable appearance are removed
                    // too.
                    var ap = NormalAppearance(annot);
                    if (ap != null)
                        // Vorn einfügen, damit die ursprüngliche Zeichenreihenfolge erhalten bleibt
                        paint.Insert(0, PaintForm(doc, page, annot, ap));
                }

                // Every entry reaching this line is removed, painted or not.
                annots.Elements.RemoveAt(i);
                anyWidget |= widget;
            }
            if (paint.Length > 0)
            {
                // Bisherigen Inhalt in q/Q einschließen, damit ein offener Grafikzustand
                // die eingefügten Erscheinungsbilder nicht verschiebt
                page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                page.Contents.AppendContent().CreateStream(
                    Encoding.ASCII.GetBytes("Q\n" + paint));
            }
        }
        // Restwerte im Bedienfeldbaum wären bei der Formularabfrage falsch [12.7.7.4].
        // Nur bei vollständiger Reduzierung entfernen.
        if (anyWidget && includeFormFields && allPages)
            doc.Internals.Catalog.Elements.Remove("/AcroForm");
        return Save(doc);
    }

    /// <summary>
    /// Normales Erscheinungsbild [12.5.5]. Zustandsabhängige Unterverzeichnisse werden über /AS
    /// aufgelöst.
    /// </summary>
    private static PdfDictionary? NormalAppearance(PdfDictionary annot)
    {
        // /N is either a stream, used directly, or a dictionary of states such as on/off variants,
        // one of which /AS selects.
        var ap = annot.Elements.GetDictionary("/AP");
        var n = ap == null ? null : Resolve(ap.Elements["/N"]);
        if (n == null) return null;
        if (n.Stream != null) return n;
        // Ohne /AS lässt sich kein Zustand wählen
        string state = annot.Elements.GetName("/AS");
        if (state.Length == 0) return null;
        var sub = Resolve(n.Elements[state]);
        return sub?.Stream == null ? null : sub;
    }

    /// <summary>Erscheinungsbild als Form-XObject auf die Fläche der Annotation zeichnen</summary>
    private static string PaintForm(PdfDocument doc, PdfPage page, PdfDictionary annot,
        PdfDictionary form)
    {
        // The appearance is mapped onto the normalised /Rect, whatever corner order it uses.
        var rect = annot.Elements.GetRectangle("/Rect");
        double left = Math.Min(rect.X1, rect.X2), bottom = Math.Min(rect.Y1, rect.Y2);
        double w = Math.Abs(rect.X2 - rect.X1), h = Math.Abs(rect.Y2 - rect.Y1);

        // /BBox und /Matrix der Form auf die umfassende Fläche der Annotation abbilden
        var bbox = form.Elements.GetRectangle("/BBox");
        // A /Matrix with other than six entries falls back to the identity.
        var matrix = form.Elements.GetArray("/Matrix") is { Elements.Count: 6 } m
            ? Enumerable.Range(0, 6).Select(m.Elements.GetReal).ToArray()
            : [1, 0, 0, 1, 0, 0];

        // The /BBox corners are transformed by the form matrix, and their axis-aligned bounds are
        // then fitted to /Rect. For example, bbox 0 0 100 50 with [0 1 -1 0 0 0] spans x −50…0 and
        // y 0…100.
        var corners = new[]
        {
            Transform(matrix, bbox.X1, bbox.Y1), Transform(matrix, bbox.X2, bbox.Y1),
            Transform(matrix, bbox.X1, bbox.Y2), Transform(matrix, bbox.X2, bbox.Y2)
        };
        double x0 = corners.Min(c => c.X), y0 = corners.Min(c => c.Y);
        double bw = corners.Max(c => c.X) - x0, bh = corners.Max(c => c.Y) - y0;
        // For example, a 100×50 box drawn into a 200×100 rect gives sx = sy = 2. A degenerate box
        // keeps scale 1.
        double sx = bw > 0 ? w / bw : 1d, sy = bh > 0 ? h / bh : 1d;

        // Only an indirect object can be referenced from the XObject resources.
        if (form.Reference == null) doc.Internals.AddObject(form);

        // Die Form wird als XObject in den Seitenressourcen eingetragen und per Do gezeichnet.
        var resources = page.Elements.GetDictionary("/Resources") ?? NewChild(doc, page, "/Resources");
        var xobjects = resources.Elements.GetDictionary("/XObject") ?? NewChild(doc, resources, "/XObject");
        // The random ten-hex-digit suffix keeps the name from colliding with resources already on
        // the page.
        string name = "/PdfFlat" + Guid.NewGuid().ToString("N")[..10];
        xobjects.Elements[name] = form.Reference!;

        IFormatProvider invariant = CultureInfo.InvariantCulture;
        // Scale and translate map the box origin onto the rect's lower-left corner. For example,
        // sx = 2 with x0 = 0 and left = 200 gives "2 0 0 2 200 …". The invariant culture keeps
        // dots as decimal separators.
        return string.Create(invariant, $"q {sx:0.#####} 0 0 {sy:0.#####} {left - x0 * sx:0.####} {bottom - y0 * sy:0.####} cm {name} Do Q\n");
    }

    /// <summary>
    /// Applies a PDF matrix [a b c d e f] to a point: x' = a·x + c·y + e and y' = b·x + d·y + f.
    /// </summary>
    private static (double X, double Y) Transform(double[] m, double x, double y) =>
        (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);

    /// <summary>
    /// Creates a direct dictionary and stores it under key in parent.
    /// </summary>
    private static PdfDictionary NewChild(PdfDocument doc, PdfDictionary parent, string key)
    {
        var child = new PdfDictionary(doc);
        parent.Elements[key] = child;
        return child;
    }

    // MARK: - Hilfsfunktionen

    private static PdfDocument Open(byte[] pdf) =>
        PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);

    /// <summary>
    /// Writes the whole modified document to a new array.
    /// </summary>
    private static byte[] Save(PdfDocument doc)
    {
        using var s = new MemoryStream();
        doc.Save(s, closeStream: false);
        return s.ToArray();
    }

    /// <summary>
    /// Throws with a localised message that includes the page count.
    /// </summary>
    private static PdfPage PageAt(PdfDocument doc, int pageIndex)
    {
        if (pageIndex < 0 || pageIndex >= doc.PageCount)
            throw new ArgumentOutOfRangeException(nameof(pageIndex),
                Loc.F($"Seite {pageIndex} existiert nicht (Dokument hat {doc.PageCount} Seiten)."));
        return doc.Pages[pageIndex];
    }

    /// <summary>
    /// Uses the same raw index and the same comment test as List and Delete, so links, widgets and
    /// popups can never be edited here.
    /// </summary>
    private static PdfDictionary CommentAt(PdfDocument doc, PdfPage page, int index)
    {
        var annots = AnnotsOf(doc, page, create: false);
        if (annots != null && index >= 0 && index < annots.Elements.Count
            && Resolve(annots.Elements[index]) is { } annot && IsComment(annot))
            return annot;
        throw new ArgumentOutOfRangeException(nameof(index), Loc.T("Kommentar nicht gefunden."));
    }

    /// <param name="create">Bei true wird ein fehlendes /Annots angelegt</param>
    private static PdfArray? AnnotsOf(PdfDocument doc, PdfPage page, bool create)
    {
        var annots = page.Elements.GetArray("/Annots");
        if (annots == null && create)
        {
            annots = new PdfArray(doc);
            page.Elements["/Annots"] = annots;
        }
        return annots;
    }

    /// <summary>
    /// Accepts direct or referenced dictionaries. Any other item yields null.
    /// </summary>
    private static PdfDictionary? Resolve(PdfItem? item) =>
        item is PdfReference r ? r.Value as PdfDictionary : item as PdfDictionary;

    private static PdfArray? ResolveArray(PdfItem? item) =>
        item is PdfReference r ? r.Value as PdfArray : item as PdfArray;

    /// <summary>
    /// Each value is rounded to four decimals, e.g. 0.123456 becomes 0.1235.
    /// </summary>
    private static PdfArray Numbers(PdfDocument doc, params double[] values)
    {
        var a = new PdfArray(doc);
        foreach (double v in values) a.Elements.Add(new PdfReal(Math.Round(v, 4)));
        return a;
    }

    /// <summary>
    /// Maps x,y pairs in order. A trailing unpaired value is dropped, and the result is rounded
    /// through Numbers.
    /// </summary>
    private static PdfArray MapPairs(PdfDocument doc, PdfArray flat,
                                     Func<(double X, double Y), (double X, double Y)> map)
    {
        var values = new List<double>(flat.Elements.Count);
        for (var i = 0; i + 1 < flat.Elements.Count; i += 2)
        {
            var point = map((flat.Elements.GetReal(i), flat.Elements.GetReal(i + 1)));
            values.Add(point.X);
            values.Add(point.Y);
        }
        return Numbers(doc, values.ToArray());
    }

    /// <summary>Datum der letzten Änderung nachführen.</summary>
    private static void Touch(PdfDictionary annot) =>
        annot.Elements["/M"] = new PdfString(
            "D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
}
