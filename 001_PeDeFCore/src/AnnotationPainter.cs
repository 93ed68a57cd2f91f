using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PeDeF.Core;

/// <summary>
/// Draws annotations (PoC <c>annotationPainter.ts</c>). Coordinates are in the page's visual top-left-origin box (points),
/// converted from the stored <c>0..1</c> fractions. PDFsharp builds in a local top-left space, so strokes land where the
/// viewer shows them on the page.
/// Freehand and shape strokes join with round caps/joins, matching canvas <c>lineCap</c>/<c>lineJoin = 'round'</c>.
/// </summary>
internal static class AnnotationPainter
{
    public const double NoteIconSize = 18;

    public static void Draw(XGraphics gfx, Annotation annotation, double pageWidth, double pageHeight)
    {
        // Every kind reads Points[0] or Points[^1], so an annotation without points draws nothing.
        if (annotation.Points.Count == 0) return;
        var color = ParseColor(annotation.ColorHex, annotation.Opacity);
        switch (annotation.Kind)
        {
            case AnnotationKind.Ink:
            case AnnotationKind.Highlight:
                DrawPolyline(gfx, annotation.Points, color, annotation.Width, pageWidth, pageHeight);
                break;
            case AnnotationKind.Rectangle:
                gfx.DrawRectangle(RoundPen(color, annotation.Width), Rect(annotation, pageWidth, pageHeight));
                break;
            case AnnotationKind.Line:
                gfx.DrawLine(RoundPen(color, annotation.Width), Scale(annotation.Points[0], pageWidth, pageHeight), Scale(annotation.Points[^1], pageWidth, pageHeight));
                break;
            case AnnotationKind.Arrow:
                DrawArrow(gfx, annotation, color, pageWidth, pageHeight);
                break;
            case AnnotationKind.Ellipse:
                gfx.DrawEllipse(RoundPen(color, annotation.Width), Rect(annotation, pageWidth, pageHeight));
                break;
            case AnnotationKind.Text:
                DrawText(gfx, annotation, color, pageWidth, pageHeight);
                break;
            case AnnotationKind.TextBox:
                DrawTextBox(gfx, annotation, color, pageWidth, pageHeight);
                break;
            case AnnotationKind.Note:
                DrawNoteIcon(gfx, annotation, color, pageWidth, pageHeight);
                break;
            case AnnotationKind.Stamp:
                DrawStamp(gfx, annotation, color, pageWidth, pageHeight);
                break;
            case AnnotationKind.Symbol:
                DrawSymbol(gfx, annotation, color, pageWidth, pageHeight);
                break;
            case AnnotationKind.Underline:
                foreach (var line in Rects(annotation, pageWidth, pageHeight))
                    gfx.DrawLine(RoundPen(color, annotation.Width), line.Left, line.Bottom, line.Right, line.Bottom);
                break;
            case AnnotationKind.Strikethrough:
                foreach (var span in Rects(annotation, pageWidth, pageHeight))
                {
                    double middle = span.Y + span.Height / 2;
                    gfx.DrawLine(RoundPen(color, annotation.Width), span.Left, middle, span.Right, middle);
                }
                break;
            case AnnotationKind.AreaHighlight:
                foreach (var patch in Rects(annotation, pageWidth, pageHeight))
                    gfx.DrawRectangle(new XSolidBrush(color), patch);
                break;
            case AnnotationKind.Image:
            {
                byte[]? data = annotation.ImageData;
                if (data is not { Length: > 0 }) break;
                using var stream = new MemoryStream(annotation.ImageData);
                using var image = XImage.FromStream(stream);               // PDFsharp wants the stream open
                gfx.DrawImage(image, Rect(annotation, pageWidth, pageHeight));
                break;
            }
            default:
                break; // Redact, Crop and Link have no drawing on the page.
        }
    }

    /// <summary>
    /// The on-page extent of an annotation — its selection and hit-test outline. Text annotations carry no stored
    /// width/height, so theirs is measured with the font they were drawn in; everything else is
    /// the ink's own box plus its stroke radius, grown by an arrowhead where it has one.
    /// </summary>
    public static XRect Bounds(XGraphics gfx, Annotation annotation, double pageWidth, double pageHeight)
    {
        if (annotation.Points.Count == 0) return XRect.Empty;
        switch (annotation.Kind)
        {
            case AnnotationKind.Text:
            {
                var topLeft = Scale(annotation.Points[0], pageWidth, pageHeight);
                var font = new XFont(EmbeddedFontResolver.Face(annotation.FontFamily), annotation.FontSize);
                string[] lines = (annotation.Text ?? string.Empty).Split('\n');
                // An empty line is measured as a space so it still has width. A null Text splits
                // into one empty line.
                double right = lines.Max(line => gfx.MeasureString(line.Length == 0 ? " " : line, font).Width);
                // a line-height box at the pin, against the glyphs' top — close enough for picking a line of text
                return new XRect(topLeft.X - 1, topLeft.Y - 1, right + 2, lines.Length * annotation.FontSize * 1.3 + 2);
            }
            case AnnotationKind.Note:
            {
                var topLeft = Scale(annotation.Points[0], pageWidth, pageHeight);
                return new XRect(topLeft.X, topLeft.Y, NoteIconSize, NoteIconSize); // the icon is fixed size, like a sticky pin
            }
            case AnnotationKind.Image:
            case AnnotationKind.TextBox:
            case AnnotationKind.Stamp:
            case AnnotationKind.Symbol:
            {
                // Drawn box is its own rect, so a point a hair outside it still counts as a hit.
                return Inflate(Rect(annotation, pageWidth, pageHeight), 1);
            }
            default:
            {
                double left = annotation.Points.Min(p => p.X) * pageWidth;
                double right = annotation.Points.Max(p => p.X) * pageWidth;
                double top = annotation.Points.Min(p => p.Y) * pageHeight;
                double bottom = annotation.Points.Max(p => p.Y) * pageHeight;
                // A little beyond the stroke radius, matching how generously the solid kinds are picked.
                double grow = annotation.Width / 2 + (annotation.Kind == AnnotationKind.Arrow ? ArrowHead(annotation.Width) : 1);
                return Inflate(new XRect(left, top, right - left, bottom - top), grow);
            }
        }
    }

    private static XRect Inflate(XRect r, double by) => new(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by);

    /// <summary>
    /// Length of each head stroke: four pen widths, at least 8 pt. Width 1 gives 8 and width 3
    /// gives 12. Bounds grows arrows by the same amount so the head stays inside the pick box.
    /// </summary>
    private static double ArrowHead(double width) => Math.Max(8, width * 4); // mirrors DrawArrow, which draws it at the same scale

    private static void DrawArrow(XGraphics gfx, Annotation annotation, XColor color, double pageWidth, double pageHeight)
    {
        var from = Scale(annotation.Points[0], pageWidth, pageHeight);
        var to = Scale(annotation.Points[^1], pageWidth, pageHeight);
        var pen = RoundPen(color, annotation.Width);
        gfx.DrawLine(pen, from, to);
        // With identical endpoints Atan2 returns 0, so the head still draws, opening to the left
        // of the tip.
        double angle = Math.Atan2(to.Y - from.Y, to.X - from.X);
        double head = ArrowHead(annotation.Width);
        // Each head stroke runs back from the tip at π/7 (about 25.7°) to one side of the shaft.
        var left = new XPoint(to.X - head * Math.Cos(angle - Math.PI / 7), to.Y - head * Math.Sin(angle - Math.PI / 7));
        var right = new XPoint(to.X - head * Math.Cos(angle + Math.PI / 7), to.Y - head * Math.Sin(angle + Math.PI / 7));
        gfx.DrawLine(pen, to, left);
        gfx.DrawLine(pen, to, right);
    }

    private static void DrawText(XGraphics gfx, Annotation annotation, XColor color, double pageWidth, double pageHeight)
    {
        if (string.IsNullOrEmpty(annotation.Text)) return;
        // The face comes from the embedded font resolver, so measuring and drawing use the same metrics.
        var font = new XFont(EmbeddedFontResolver.Face(annotation.FontFamily), annotation.FontSize);
        var brush = new XSolidBrush(color);
        var topLeft = Scale(annotation.Points[0], pageWidth, pageHeight);
        double lineHeight = annotation.FontSize * 1.3;
        double y = topLeft.Y;
        foreach (var line in annotation.Text.Split('\n'))
        {
            gfx.DrawString(line, font, brush, topLeft.X, y, XStringFormats.TopLeft);
            y += lineHeight;
        }
    }

    /// <summary>
    /// White box, border in the annotation's colour, wrapped black text — like the free-text widget a typical PDF viewer
    /// writes.
    /// </summary>
    private static void DrawTextBox(XGraphics gfx, Annotation annotation, XColor color, double pageWidth, double pageHeight)
    {
        var box = Rect(annotation, pageWidth, pageHeight);
        gfx.DrawRectangle(new XPen(color, Math.Max(0.5, annotation.Width)), XBrushes.White, box);
        if (string.IsNullOrEmpty(annotation.Text)) return;
        var font = new XFont(EmbeddedFontResolver.Face(annotation.FontFamily), annotation.FontSize);
        double lineHeight = annotation.FontSize * 1.3;
        double y = box.Y + 4;
        // 4 pt of padding on each side, matching the x offset and the starting y.
        foreach (var line in WrapLines(gfx, annotation.Text, font, box.Width - 8))
        {
            // The half-point slack lets a last line that meets the border exactly still draw
            // despite rounding.
            if (y + lineHeight > box.Bottom + 0.5) return; // overflowing text clips at the border rather than spilling out
            gfx.DrawString(line, font, XBrushes.Black, box.X + 4, y, XStringFormats.TopLeft);
            y += lineHeight;
        }
    }

    /// <summary>Greedy word-wrap into <paramref name="maxWidth"/> points; blank lines survive as typed line breaks.</summary>
    private static IEnumerable<string> WrapLines(XGraphics gfx, string text, XFont font, double maxWidth)
    {
        foreach (var raw in text.Split('\n'))
        {
            string current = string.Empty;
            // Consecutive spaces split into empty words that are kept, so runs of spaces survive
            // inside a line.
            foreach (var word in raw.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                // The first word on a line is never measured. A word wider than maxWidth therefore
                // gets a line to itself and runs past the edge.
                if (current.Length > 0 && gfx.MeasureString(candidate, font).Width > maxWidth)
                {
                    yield return current;
                    current = word;
                }
                else current = candidate;
            }
            // An empty source line also yields an empty string here, which becomes a blank line in
            // the box.
            yield return current;
        }
    }

    /// <summary>
    /// A compact note marking a comment pin at its top-left corner — a fixed 18 pt icon (the stored size
    /// fields are unused for notes): a rounded pad in the annotation's colour under dark grey lines.
    /// </summary>
    private static void DrawNoteIcon(XGraphics gfx, Annotation annotation, XColor color, double pageWidth, double pageHeight)
    {
        var topLeft = Scale(annotation.Points[0], pageWidth, pageHeight);
        // A 1 pt inset on every side makes a 16 pt pad inside the 18 pt box that Bounds reports.
        var box = new XRect(topLeft.X + 1, topLeft.Y + 1, NoteIconSize - 2, NoteIconSize - 2);
        gfx.DrawRoundedRectangle(new XPen(XColor.FromArgb(255, 90, 90, 90), 0.8), new XSolidBrush(color), box, new XSize(3, 3));
        var pen = new XPen(XColor.FromArgb(255, 60, 60, 60), 0.9);
        for (int line = 0; line < 3; line++)
        {
            // The lines sit 4.5, 8.1 and 11.7 pt below the pad's top, and the last one stops 3 pt
            // shorter.
            double y = box.Y + 4.5 + line * 3.6;
            gfx.DrawLine(pen, box.X + 3, y, box.Right - (line == 2 ? 6 : 3), y);
        }
    }

    /// <summary>
    /// PoC's <c>drawStamp</c>: a solid rounded outline in the annotation's colour (the PoC's <c>strokeStyle</c>), the
    /// label — bold, sized to the box but never wider than it — centred with the colour as its fill (<c>fillStyle</c>).
    /// </summary>
    private static void DrawStamp(XGraphics gfx, Annotation annotation, XColor color, double pageWidth, double pageHeight)
    {
        var box = Rect(annotation, pageWidth, pageHeight);
        // The stroke is 6% of the box height, at least 1.5 pt, so a 50 pt box gets 3 pt. Insetting
        // the frame by one stroke width keeps the centred pen inside the box.
        double line = Math.Max(1.5, box.Height * 0.060);
        var frame = new XRect(box.X + line, box.Y + line, box.Width - 2 * line, box.Height - 2 * line);
        gfx.DrawRoundedRectangle(new XPen(color, line), frame, new XSize(line * 3, line * 3));
        if (string.IsNullOrEmpty(annotation.Text)) return;
        // DrawString ignores line breaks, so each line of the label gets a row of its own; the rows
        // share the frame's height, one under another.
        var rows = annotation.Text.Split('\n');
        double rowHeight = frame.Height / rows.Length;
        // The label starts at 55% of the row height: a 44 pt frame of one row gives a 24.2 pt font.
        double size = rowHeight * 0.55;
        var face = new XFont("LiberationSans", size, XFontStyleEx.Bold);
        double measured = rows.Max(row => gfx.MeasureString(row, face).Width);
        double fit = frame.Width - 4 * line; // a margin of two stroke widths each side
        // The font shrinks in proportion to fit, never below 4 pt. Measured 100 against a fit of
        // 80 turns 24.2 pt into 19.36 pt. The measured > 0 test keeps the division defined.
        if (measured > fit && measured > 0) face = new XFont("LiberationSans", Math.Max(4, size * fit / measured), XFontStyleEx.Bold);
        for (int i = 0; i < rows.Length; i++)
            gfx.DrawString(rows[i], face, new XSolidBrush(color), new XRect(frame.X, frame.Y + i * rowHeight, frame.Width, rowHeight), XStringFormats.Center);
    }

    /// <summary>
    /// The symbol stored in <see cref="Annotation.Text"/>, filling its square at the stored box: a thick stroked glyph
    /// in the annotation's colour (cross, dot, dash, box, filled box, tick).
    /// </summary>
    private static void DrawSymbol(XGraphics gfx, Annotation annotation, XColor color, double pageWidth, double pageHeight)
    {
        var box = Rect(annotation, pageWidth, pageHeight);
        // The stroke is 12% of the smaller side, at least 1 pt. A 20 pt square gets 2.4 pt and a
        // 15.2 pt glyph area. On tiny boxes the glyph size clamps to 0 rather than going negative.
        double thickness = Math.Max(1, Math.Min(box.Width, box.Height) * 0.12);
        var pen = RoundPen(color, thickness);                             // round caps/joins
        var fill = new XSolidBrush(color);
        double inset = thickness;                                         // keep the stroke inside the square
        var glyph = new XRect(box.X + inset, box.Y + inset, Math.Max(0, box.Width - 2 * inset), Math.Max(0, box.Height - 2 * inset));
        switch (annotation.Text)
        {
            case "cross":                                                 // ✗ — two diagonals
                gfx.DrawLine(pen, glyph.Left, glyph.Top, glyph.Right, glyph.Bottom);
                gfx.DrawLine(pen, glyph.Left, glyph.Bottom, glyph.Right, glyph.Top);
                break;
            case "dot":                                                   // •
                gfx.DrawEllipse(fill, glyph);
                break;
            case "dash":                                                  // –
                gfx.DrawLine(pen, glyph.Left, glyph.Y + glyph.Height / 2, glyph.Right, glyph.Y + glyph.Height / 2);
                break;
            case "box":                                                   // □
                gfx.DrawRectangle(pen, glyph);
                break;
            case "boxfilled":                                             // ■
                gfx.DrawRectangle(fill, glyph);
                break;
            // Any other Text, including null or an unknown name, draws the tick.
            default:                                                      // ✓ — two strokes meeting at the low corner ≈38% along
                gfx.DrawLines(pen, [new XPoint(glyph.Left, glyph.Y + glyph.Height * 0.55), new XPoint(glyph.Left + glyph.Width * 0.38, glyph.Bottom), new XPoint(glyph.Right, glyph.Top)]);
                break;
        }
    }

    /// <summary>A freehand stroke through the stored points; a single point becomes a dot as wide as the pen.</summary>
    private static void DrawPolyline(XGraphics gfx, IReadOnlyList<InkPoint> points, XColor color, double width, double pageWidth, double pageHeight)
    {
        if (points.Count == 1)
        {
            double radius = width / 2;
            var centre = Scale(points[0], pageWidth, pageHeight);
            // The diameter equals the pen width, so a single tap is as thick as a stroke.
            gfx.DrawEllipse(new XSolidBrush(color), centre.X - radius, centre.Y - radius, width, width);
            return;
        }
        var scaled = new XPoint[points.Count];
        for (int i = 0; i < points.Count; i++)
            scaled[i] = Scale(points[i], pageWidth, pageHeight);
        gfx.DrawLines(RoundPen(color, width), scaled);
    }

    private static XPoint Scale(InkPoint point, double pageWidth, double pageHeight)
        => new(point.X * pageWidth, point.Y * pageHeight);

    /// <summary>
    /// Per-pair rects of an underline/highlight: stored as a consecutive endpoint list (2 per wrapped line), drawn
    /// pairwise. A trailing unpaired point is ignored.
    /// </summary>
    public static IEnumerable<XRect> Rects(Annotation annotation, double pageWidth, double pageHeight)
    {
        // Points are taken in pairs: five points give two rects and the fifth is dropped, while
        // fewer than two give none.
        for (int i = 0; i + 1 < annotation.Points.Count; i += 2)
            yield return Rect(annotation.Points[i], annotation.Points[i + 1], pageWidth, pageHeight);
    }

    /// <summary>
    /// Only the first and last points count, so a single point gives a zero-size rect at that
    /// point.
    /// </summary>
    public static XRect Rect(Annotation annotation, double pageWidth, double pageHeight)
        => Rect(annotation.Points[0], annotation.Points[^1], pageWidth, pageHeight);

    private static XRect Rect(InkPoint a, InkPoint b, double pageWidth, double pageHeight)
    {
        double left = Math.Min(a.X, b.X) * pageWidth, top = Math.Min(a.Y, b.Y) * pageHeight;
        double width = Math.Abs(b.X - a.X) * pageWidth, height = Math.Abs(b.Y - a.Y) * pageHeight;
        return new XRect(left, top, width, height);
    }

    private static XPen RoundPen(XColor color, double width) => new(color, width) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };

    public static XColor ParseColor(string hex, double opacity)
    {
        string s = hex.TrimStart('#');
        // Only exactly six hex digits after any leading '#' pass, so a shorthand "#F80" or an
        // eight-digit ARGB value throws.
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            throw new FormatException(Loc.F($"Ungültige Farbe „{hex}“ (erwartet #RRGGBB)."));
        // `>>` binds tighter than `&`, so each channel is shifted down, then masked. Opacity is
        // clamped to 0..1 before scaling and the cast truncates: "#FF8000" at opacity 0.5 gives
        // alpha 127, red 255, green 128, blue 0.
        return XColor.FromArgb((int)Math.Clamp(opacity * 255, 0, 255), rgb >> 16 & 0xff, rgb >> 8 & 0xff, rgb & 0xff);
    }
}
