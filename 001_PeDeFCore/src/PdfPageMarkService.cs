/*
 * Stamps watermarks, page numbers and header or footer text onto PDF pages passed in as byte
 * arrays, and can later detect or remove those stamps. Each public stamping method gives
 * ForEachPage a per-page drawing callback. ForEachPage renders that callback into a form object
 * sized to the visible page, wraps the page's existing content once in q … Q, and adds a small
 * content stream that maps visual coordinates to the page box and paints the form. Each added
 * stream is tagged with a /PeDeFMark name, and Has and Remove read that tag back through
 * MarkedContents. Every method takes and returns a whole PDF byte array, so calls can be chained.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Enc = System.Text.Encoding;

namespace PeDeF.Core;

/// <summary>
/// Seitenmarkierungen die OHNE Raster funktionieren: Nummerierung, Wasserzeichen und
/// Kopf-/Fußzeilen werden als normaler PDF-Text bzw. Bild in einem eigenen
/// Inhaltsstück gezeichnet.
///
/// Die vorhandenen Zeichenoperationen werden einmal in eine Wrap-Gruppe (gleiche
/// Markierung) verpackt, damit ein hinterlassener Grafikzustand die Markierung nicht
/// mitzieht. Erkennung/Entfernung geht über diese Markierung.
/// </summary>
public static class PdfPageMarkService
{
    /// <summary>
    /// Key set in the dictionary of each added content stream. Its value is "/" plus the
    /// PageMarkKind name for stamps, or WrapName for the q and Q wrap streams.
    /// </summary>
    const string MarkKey = "/PeDeFMark";
    const string WrapName = "/Wrap";
    /// <summary>
    /// Distance in points from the paper edge for header and footer text. Page numbers use 14
    /// instead.
    /// </summary>
    const double Margin = 28;

    #region Wasserzeichen

    public static byte[] AddWatermark(byte[] pdf, WatermarkOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // At least one of a non-blank text or an image is required. When an image is given, the
        // image branch is taken even if text is also set.
        if (string.IsNullOrWhiteSpace(options.Text) && options.Image is null)
            throw new ArgumentException(Loc.T("Wasserzeichen braucht einen Text oder ein Bild."), nameof(options));

        // Text takes its transparency from the brush's alpha, so the page-level opacity stays 1.
        // An image can't carry alpha that way, so options.Opacity goes to ForEachPage as a
        // graphics state.
        return ForEachPage(pdf, options.Pages, PageMarkKind.Watermark, options.Behind,
            (gfx, w, h, _, _) =>
            {
                if (options.Image is { } imageBytes)
                {
                    using var ms = new MemoryStream(imageBytes, false);
                    using XImage image = XImage.FromStream(ms);
                    // Bild statt Text: die Transparenz des Wasserzeichens gilt auch für das
                    // Bild. (Einfärben geht bei Pixelbildern nicht.)
                    double iw = w * Math.Clamp(options.ImageScale, 0.05, 1);
                    // Keeps the pixel aspect ratio. For example, a 595 pt wide page with scale 0.5
                    // gives iw 297.5, and an 800×400 pixel image then gives ih 148.75. Max(1, …)
                    // avoids dividing by zero.
                    double ih = iw * image.PixelHeight / Math.Max(1, image.PixelWidth);
                    DrawRepeated(gfx, w, h, iw, ih, options,
                        (x, y) => gfx.DrawImage(image, x, y, iw, ih));
                    return;
                }
                var font = new XFont("LiberationSans", options.FontSize, XFontStyleEx.Bold);
                var brush = new XSolidBrush(ParseColor(options.ColorHex, options.Opacity));
                XSize size = gfx.MeasureString(options.Text!, font);
                DrawRepeated(gfx, w, h, size.Width, size.Height, options,
                    (x, y) => gfx.DrawString(options.Text!, font, brush, new XRect(x, y, size.Width, size.Height), XStringFormats.Center));
            }, options.Image is null ? 1 : options.Opacity);
    }

    /// <summary>
    /// Draws one item rotated about its own centre, either once in the middle of the visual page or
    /// as a grid covering it.
    /// </summary>
    static void DrawRepeated(XGraphics gfx, double w, double h, double itemW, double itemH, WatermarkOptions options,
        Action<double, double> drawAt)
    {
        void One(double cx, double cy)
        {
            // Saving and restoring the state around each item keeps the rotation from adding up
            // across tiles.
            XGraphicsState state = gfx.Save();
            gfx.RotateAtTransform(-options.AngleDegrees, new XPoint(cx, cy));
            drawAt(cx - itemW / 2, cy - itemH / 2);
            gfx.Restore(state);
        }
        if (!options.Tiled) { One(w / 2, h / 2); return; }
        // Spacing has a floor of 40 pt. Example: a 200×50 item gives dx = 280 and dy = max(150,
        // 140) = 150. On a 595×842 page, that makes 3 columns (140, 420, 700) and 6 rows (75 …
        // 825).
        double dx = Math.Max(40, itemW * 1.4), dy = Math.Max(40, Math.Max(itemH * 3, itemW * 0.7));
        // Centres start half a step in and continue while the centre lies under edge plus half a
        // step, so partly cut-off tiles still cover the borders.
        for (double cy = dy / 2; cy < h + dy / 2; cy += dy)
            for (double cx = dx / 2; cx < w + dx / 2; cx += dx)
                One(cx, cy);
    }

    #endregion

    #region Seitenzahlen

    public static byte[] AddPageNumbers(byte[] pdf, PageNumberOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return ForEachPage(pdf, options.Pages, PageMarkKind.PageNumber, false, (gfx, w, h, ordinal, count) =>
        {
            // Format gets {0} = current number and {1} = last number. Both are counted over the
            // target pages only. With StartNumber 1 and three target pages, the second one reads 2
            // of 3.
            string text = string.Format(CultureInfo.InvariantCulture, options.Format,
                FormatNumber(options.StartNumber + ordinal, options.Style),
                FormatNumber(options.StartNumber + count - 1, options.Style));
            DrawAt(gfx, text, options.Position, w, h, options.FontSize, options.ColorHex, 14);
        });
    }

    #endregion

    #region Kopf-/Fußzeilen

    public static byte[] AddHeaderFooter(byte[] pdf, HeaderFooterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.IsEmpty)
            throw new ArgumentException(Loc.T("Kopf- oder Fußzeile angeben."), nameof(options));
        // The date is taken once per call, so every page shows the same value.
        string date = DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        return ForEachPage(pdf, options.Pages, PageMarkKind.HeaderFooter, false, (gfx, w, h, ordinal, count) =>
        {
            // Skips blank templates, then fills placeholders case-insensitively. {page} is the
            // 1-based position among target pages, not the page's index in the document.
            void D(string? template, StampPosition position)
            {
                if (string.IsNullOrWhiteSpace(template)) return;
                string text = template
                    .Replace("{page}", (ordinal + 1).ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                    .Replace("{pages}", count.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                    .Replace("{date}", date, StringComparison.OrdinalIgnoreCase)
                    .Replace("{file}", options.FileName ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                DrawAt(gfx, text, position, w, h, options.FontSize, options.ColorHex, Margin);
            }
            D(options.HeaderLeft, StampPosition.TopLeft);
            D(options.HeaderCenter, StampPosition.TopCenter);
            D(options.HeaderRight, StampPosition.TopRight);
            D(options.FooterLeft, StampPosition.BottomLeft);
            D(options.FooterCenter, StampPosition.BottomCenter);
            D(options.FooterRight, StampPosition.BottomRight);
        });
    }

    #endregion

    #region Prüfen / Entfernen

    public static bool Has(byte[] pdf, PageMarkKind kind)
    {
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Import);
        string name = "/" + kind;
        // Import mode is enough here because only the content arrays are read.
        return doc.Pages.Cast<PdfPage>().Any(page => MarkedContents(page).Any(c => c.Name == name));
    }

    public static byte[] Remove(byte[] pdf, PageMarkKind kind)
    {
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Modify);
        string name = "/" + kind;
        // MarkedContents is copied with ToList before any entry is removed from the same array it
        // enumerates. Wrap streams stay unless the name asked for is /Wrap.
        foreach (PdfPage page in doc.Pages)
            foreach ((PdfReference reference, string marker) in MarkedContents(page).ToList())
                if (marker == name)
                    ((PdfArray)page.Contents).Elements.Remove(reference);
        return Save(doc);
    }

    static IEnumerable<(PdfReference Reference, string Name)> MarkedContents(PdfPage page)
    {
        // Requires page.Contents to be an array. Only entries that are references to dictionaries
        // carrying MarkKey are yielded, with the name stored under it.
        foreach (PdfItem item in ((PdfArray)page.Contents).Elements)
            if (item is PdfReference { Value: PdfDictionary dict } reference
                && dict.Elements.ContainsKey(MarkKey))
                yield return (reference, dict.Elements.GetName(MarkKey));
    }

    #endregion

    #region intern

    /// <summary>
    /// Gemeinsamer Ablauf: jede Zielseite bekommt eine eigene Erscheinungsform
    /// (Formobjekt) und ein Inhaltsstück, das sie in die Koordinaten der Seitenbox
    /// schiebt (bei Drehung oder verschobener Seitenbox reicht eine absolute Zeichnung nicht).
    /// </summary>
    static byte[] ForEachPage(byte[] pdf, IReadOnlyCollection<int>? pages, PageMarkKind kind, bool behind,
        Action<XGraphics, double, double, int, int> draw, double imageOpacity = 1)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using PdfDocument doc = Open(pdf, PdfDocumentOpenMode.Modify);
        // Page indices are zero-based. A null collection selects every page, and indices outside
        // the document are simply never matched.
        List<PdfPage> targets = Enumerable.Range(0, doc.PageCount)
            .Where(i => pages is null || pages.Contains(i))
            .Select(i => doc.Pages[i]).ToList();
        for (int number = 0; number < targets.Count; number++)
        {
            PdfPage page = targets[number];
            var space = PageSpace.Of(page);
            double w = space.VisualWidth, h = space.VisualHeight;
            // Pages with no visible area get no stamp.
            if (w <= 0 || h <= 0) continue;

            // number is the page's position in targets, and targets.Count is the number of stamped
            // pages. These become the ordinal and count seen by the callbacks.
            PdfDictionary appearance = AppearanceBuilder.Build(doc, w, h,
                gfx => draw(gfx, w, h, number, targets.Count));
            // A random ten-character hex suffix keeps the resource name from colliding with names
            // the page already uses or with earlier stamps.
            string xName = "/PdMk" + Guid.NewGuid().ToString("N")[..10];
            PdfDictionary resources = page.Elements.GetDictionary("/Resources")
                                      ?? NewChild(doc, page, "/Resources");
            (resources.Elements.GetDictionary("/XObject") ?? NewChild(doc, resources, "/XObject"))
                .Elements[xName] = appearance.Reference;

            // Bildmarkierung transparent: Durchsichtigkeits-Zustand der Seite, im selben
            // Inhaltsstück gesetzt – greift also auch über die Wrap-Gruppe hinweg.
            string gsPrefix = "";
            if (imageOpacity < 1)
            {
                string gsName = "/PdGs" + Guid.NewGuid().ToString("N")[..10];
                PdfDictionary ext = resources.Elements.GetDictionary("/ExtGState") ?? NewChild(doc, resources, "/ExtGState");
                var gs = new PdfDictionary(doc);
                // /ca sets fill alpha and /CA sets stroke alpha. Both are clamped to 0..1.
                gs.Elements.SetReal("/ca", Math.Clamp(imageOpacity, 0, 1));
                gs.Elements.SetReal("/CA", Math.Clamp(imageOpacity, 0, 1));
                ext.Elements[gsName] = gs;
                gsPrefix = gsName + " gs ";
                // As a transparency group the mark is painted as a whole at this opacity; else its
                // own drawing sets the opacity back (ca 1).
                var group = new PdfDictionary(doc);
                group.Elements.SetName("/S", "/Transparency");
                appearance.Elements["/Group"] = group;
            }

            // Seite zuerst luftdicht einpacken: was der vorhandene Inhalt an
            // Grafikzustand hinterlassen hat, greift nicht durch.
            EnsureWrapped(page);

            // Behind stamps go before the wrap's opening q and are painted first. Others go after
            // the closing Q. Either way they sit outside the wrapped original content.
            PdfDictionary stamp = behind
                ? (PdfDictionary)page.Contents.PrependContent()
                : (PdfDictionary)page.Contents.AppendContent();
            // The stream saves the state, applies the optional opacity state, maps visual
            // coordinates to the page box, paints the form, and restores the state.
            stamp.CreateStream(Enc.ASCII.GetBytes($"q {gsPrefix}{VisualToUser(space)} cm {xName} Do Q\n"));
            stamp.Elements.SetName(MarkKey, "/" + kind);
        }
        return Save(doc);
    }

    /// <summary>Einmal pro Seite: umschließt alle schon vorhandenen Zeichenoperationen mit q … Q.</summary>
    static void EnsureWrapped(PdfPage page)
    {
        // Runs at most once per page. Later stamps find the /Wrap tag and leave the existing pair
        // alone.
        if (MarkedContents(page).Any(c => c.Name == WrapName)) return;
        var open = (PdfDictionary)page.Contents.PrependContent();
        open.CreateStream(Enc.ASCII.GetBytes("q\n"));
        open.Elements.SetName(MarkKey, WrapName);
        var close = (PdfDictionary)page.Contents.AppendContent();
        close.CreateStream(Enc.ASCII.GetBytes("Q\n"));
        close.Elements.SetName(MarkKey, WrapName);
    }

    /// <summary>Matrix vom sichtbaren Bild (nach /Rotate) in die Koordinaten der Seitenbox.</summary>
    static string VisualToUser(PageSpace space)
    {
        (double a, double b, double c, double d, double e, double f) = space.Rotation switch
        {
            90 => (0d, 1d, -1d, 0d, space.Width, 0d),
            180 => (-1d, 0d, 0d, -1d, space.Width, space.Height),
            270 => (0d, -1d, 1d, 0d, 0d, space.Height),
            _ => (1d, 0d, 0d, 1d, 0d, 0d)
        };
        // Rotation 90 with Width 595 gives "0 1 -1 0 595 0", which moves a visual point (x, y) to
        // (595 − y, x) before the origin offset is added. Invariant culture keeps the decimal
        // point that PDF syntax needs.
        return string.Create(CultureInfo.InvariantCulture,
            $"{a:0} {b:0} {c:0} {d:0} {e + space.OriginX:0.####} {f + space.OriginY:0.####}");
    }

    /// <summary>Ein Text an einer der sechs Stellen des sichtbaren Bildes (Rand zum Papierrand).</summary>
    static void DrawAt(XGraphics gfx, string text, StampPosition position, double w, double h, double fontSize, string colorHex, double margin)
    {
        var font = new XFont("LiberationSans", fontSize);
        var brush = new XSolidBrush(ParseColor(colorHex, 1));
        // Top text sits with its box starting fontSize above the margin line. Bottom text starts
        // at the margin line. With margin 28 and size 10, that is y = 18 at the top and y = h − 28
        // at the bottom.
        double y = position is StampPosition.TopLeft or StampPosition.TopCenter or StampPosition.TopRight
            ? margin - fontSize
            : h - margin;
        // The box spans the width between both margins and is 1.4 × the font size tall, so left,
        // centre and right alignment differ only by the format.
        var rect = new XRect(margin, y, w - 2 * margin, fontSize * 1.4);
        XStringFormat format = position switch
        {
            StampPosition.TopLeft or StampPosition.BottomLeft => XStringFormats.TopLeft,
            StampPosition.TopRight or StampPosition.BottomRight => XStringFormats.TopRight,
            _ => XStringFormats.TopCenter
        };
        gfx.DrawString(text, font, brush, rect, format);
    }

    /// <summary>
    /// Any style not listed falls back to plain decimal digits.
    /// </summary>
    public static string FormatNumber(int number, PageNumberStyle style) => style switch
    {
        PageNumberStyle.RomanLower => Roman(number).ToLowerInvariant(),
        PageNumberStyle.RomanUpper => Roman(number),
        PageNumberStyle.LetterLower => Letters(number).ToLowerInvariant(),
        PageNumberStyle.LetterUpper => Letters(number),
        _ => number.ToString(CultureInfo.InvariantCulture)
    };

    static string Roman(int number)
    {
        // Only 1..3999 can be written in Roman numerals. Other values come back as decimal digits.
        if (number <= 0 || number >= 4000) return number.ToString(CultureInfo.InvariantCulture);
        var values = new (int Value, string Numeral)[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")
        };
        var sb = new StringBuilder();
        // Greedy subtraction over the value table, largest first. For example, 1994 becomes M + CM
        // + XC + IV = MCMXCIV.
        foreach ((int value, string numeral) in values)
            while (number >= value)
            {
                sb.Append(numeral);
                number -= value;
            }
        return sb.ToString();
    }

    static string Letters(int number)
    {
        // Non-positive numbers come back as decimal digits.
        if (number <= 0) return number.ToString(CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        while (number > 0)
        {
            // This is bijective base 26, with no zero digit. 26 gives Z, 27 gives AA and 52 gives
            // AZ.
            sb.Insert(0, (char)('A' + (number - 1) % 26));
            number = (number - 1) / 26;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Creates an empty direct dictionary, stores it under the key, and returns it so callers can
    /// fill it in place.
    /// </summary>
    static PdfDictionary NewChild(PdfDocument doc, PdfDictionary parent, string key)
    {
        var child = new PdfDictionary(doc);
        parent.Elements[key] = child;
        return child;
    }

    static XColor ParseColor(string hex, double opacity)
    {
        string h = hex.TrimStart('#');
        // Exactly six hex digits are required after any leading '#' characters are stripped.
        // Shorthand such as #FFF is rejected.
        if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
            throw new FormatException(Loc.F($"Ungültige Farbe „{hex}“ (erwartet #RRGGBB)."));
        // Opacity is scaled to 0..255 and truncated. For example, 0.5 gives alpha 127.
        return XColor.FromArgb((int)Math.Clamp(opacity * 255, 0, 255),
            (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    /// <summary>
    /// Reads the PDF from a read-only memory stream over the caller's array.
    /// </summary>
    static PdfDocument Open(byte[] pdf, PdfDocumentOpenMode mode)
        => PdfReader.Open(new MemoryStream(pdf, false), mode);

    /// <summary>
    /// Writes the whole modified document into a new byte array.
    /// </summary>
    static byte[] Save(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    #endregion
}
