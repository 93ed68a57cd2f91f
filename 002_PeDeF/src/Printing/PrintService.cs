/*
 * Sends document pages to Windows printers through System.Drawing.Printing, and lists the
 * printers, paper sizes and duplex support they offer. Print copies a PrintOptions onto a
 * PrintDocument's printer and page settings, then either hands the job to PrintPoster or walks the
 * sheets from SheetLayout.Sheets, one sheet per PrintPage event. Each path keeps a counter in
 * variables captured by its QueryPageSettings and PrintPage handlers: QueryPageSettings reads it
 * to choose the orientation, and PrintPage draws, then advances it. Pages arrive as encoded image
 * bytes from renderPage with sizes in points from pageSizePt, and Draw scales each into a
 * rectangle from SheetLayout.
 */
using System.Runtime.Versioning;

namespace PeDeF.Printing;

/// <summary>Prints pages through the printers the system knows.</summary>
[SupportedOSPlatform("windows")]
public sealed class PrintService
{
    /// <summary>
    /// A point is 1/72 inch, so one point is 100/72 ≈ 1.389 hundredths of an inch, the unit of
    /// MarginBounds; a 595 pt wide page spans about 826 hundredths.
    /// </summary>
    private const double HundredthsPerPoint = 1.3888888888888888;

    /// <summary>The printers the system knows.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        var printers = new List<string>();
        // Names that come back null are skipped, so the list holds only real strings.
        foreach (string? name in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            if (name is not null) printers.Add(name);
        return printers;
    }

    /// <summary>The system's default printer, or <see langword="null"/> when there is none.</summary>
    public static string? DefaultPrinter()
    {
        // A fresh PrinterSettings starts on the system default printer, so its name is the answer;
        // an empty name means no default exists.
        var settings = new System.Drawing.Printing.PrinterSettings();
        return string.IsNullOrEmpty(settings.PrinterName) ? null : settings.PrinterName;
    }

    /// <summary>Every paper size the printer offers, its own first. The name is what
    /// PrintOptions.PaperName expects; the sizes are the printer's, in hundredths of an inch.</summary>
    public static IReadOnlyList<(string Name, int WidthMm, int HeightMm)> PaperSizes(string printerName)
    {
        var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
        // An unknown or unusable printer yields an empty list rather than an exception.
        if (!settings.IsValid) return [];

        var sizes = new List<(string, int, int)>();
        // The printer's current default size goes first without the size check the loop applies,
        // and the loop skips any entry sharing its name, so that name appears once.
        var own = settings.DefaultPageSettings.PaperSize;
        sizes.Add((own.PaperName, own.Width, own.Height));
        foreach (System.Drawing.Printing.PaperSize size in settings.PaperSizes)
            if (size.PaperName != own.PaperName && size.Width > 0 && size.Height > 0)
                sizes.Add((size.PaperName, size.Width, size.Height));
        return sizes;
    }

    /// <summary>Whether the printer can print on both sides at all.</summary>
    public static bool CanDuplex(string printerName)
    {
        var settings = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName };
        return settings.IsValid && settings.CanDuplex;
    }

    /// <summary>Prints <paramref name="options"/>'s pages on its printer, sheet by sheet or as
    /// poster tiles.</summary>
    public void Print(PrintOptions options, Func<int, byte[]> renderPage,
        Func<int, (double WidthPt, double HeightPt)> pageSizePt)
    {
        // The empty check runs before any printer is touched, so a job with nothing to print fails
        // without opening the printer.
        var sheets = SheetLayout.Sheets(options);
        if (sheets.Count == 0)
            throw new InvalidOperationException(Core.Loc.T("Keine Seiten zum Drucken."));

        using var document = new System.Drawing.Printing.PrintDocument();
        document.DocumentName = "PeDeF";

        var printer = document.PrinterSettings;
        printer.PrinterName = options.PrinterName;
        if (!printer.IsValid)
            throw new InvalidOperationException(Core.Loc.F($"Drucker „{options.PrinterName}“ ist nicht verfügbar."));

        // Clamping keeps the count within 1 to 999 before the narrowing cast to short, so 0
        // becomes 1 and 5000 becomes 999.
        printer.Copies = (short)Math.Clamp(options.Copies, 1, 999);
        printer.Collate = options.Collate;
        // Booklets always flip on the short edge; on printers without duplex the Duplex setting is
        // left as it is.
        if (printer.CanDuplex)
            printer.Duplex = options.Booklet ? System.Drawing.Printing.Duplex.Horizontal
                : options.Sides switch
                {
                    PrintSides.LongEdge => System.Drawing.Printing.Duplex.Vertical,
                    PrintSides.ShortEdge => System.Drawing.Printing.Duplex.Horizontal,
                    _ => System.Drawing.Printing.Duplex.Simplex,
                };

        var pageSettings = document.DefaultPageSettings;
        // When no paper name matches exactly, the document keeps the printer's default paper.
        if (options.PaperName is { } paperName)
            foreach (System.Drawing.Printing.PaperSize size in printer.PaperSizes)
                if (size.PaperName == paperName) { pageSettings.PaperSize = size; break; }
        pageSettings.Color = !options.Grayscale;

        bool Landscape(IReadOnlyList<int> sheet)
        {
            int first = sheet.FirstOrDefault(p => p != -1, -1);
            var (width, height) = first != -1 ? pageSizePt(first) : (1.0, 1.4);
            return SheetLayout.Landscape(options, width, height);
        }

        if (options.Poster)
        {
            PrintPoster(document, options, renderPage, pageSizePt);
            return;
        }

        int sheetIndex = 0;
        // Both handlers share sheetIndex: QueryPageSettings fires before each PrintPage, and
        // because PrintPage increments the index only at its end, each sheet gets its orientation
        // before it is drawn.
        document.QueryPageSettings += (_, e) => e.PageSettings.Landscape = Landscape(sheets[sheetIndex]);
        document.PrintPage += (_, e) =>
        {
            var sheet = sheets[sheetIndex];
            var area = e.MarginBounds;
            var sheetArea = new SheetRect(area.X, area.Y, area.Width, area.Height);
            for (int slot = 0; slot < sheet.Count; slot++)
            {
                // A slot of -1 is an empty position on the sheet and is left blank.
                if (sheet[slot] == -1) continue;
                var (page, height) = pageSizePt(sheet[slot]);
                var place = SheetLayout.Place(options, sheetArea, slot, page, height, HundredthsPerPoint);
                using var rendered = new MemoryStream(renderPage(sheet[slot]));
                using var image = System.Drawing.Image.FromStream(rendered);
                Draw(e.Graphics!, image, place, options.Grayscale);
            }
            // The pre-increment both moves to the next sheet and tells the printer whether one
            // remains.
            e.HasMorePages = ++sheetIndex < sheets.Count;
        };
        document.Print();
    }

    private static void PrintPoster(System.Drawing.Printing.PrintDocument document, PrintOptions options,
        Func<int, byte[]> renderPage, Func<int, (double WidthPt, double HeightPt)> pageSizePt)
    {
        if (options.Pages.Count == 0)
            throw new InvalidOperationException(Core.Loc.T("Keine Seiten zum Drucken."));

        // pageIndex, tile and rendered persist across PrintPage calls, so one page spreads over
        // several printed sheets.
        int pageIndex = 0;
        int tile = 0;
        byte[]? rendered = null;

        document.QueryPageSettings += (_, e) =>
        {
            var (width, height) = pageSizePt(options.Pages[pageIndex]);
            e.PageSettings.Landscape = SheetLayout.Landscape(options, width, height);
        };

        document.PrintPage += (_, e) =>
        {
            int clean = options.Pages[pageIndex];
            var (width, height) = pageSizePt(clean);
            var area = e.MarginBounds;
            var sheetArea = new SheetRect(area.X, area.Y, area.Width, area.Height);
            // The grid is recomputed on every sheet from the same inputs, so it stays the same for
            // all tiles of one page.
            var (columns, rows) = SheetLayout.PosterGrid(options, sheetArea, width, height, HundredthsPerPoint);
            // Tiles run row by row: with 2 columns, tile 3 sits in column 1, row 1.
            var place = SheetLayout.PosterPlace(options, sheetArea, tile % columns, tile / columns,
                width, height, HundredthsPerPoint);

            // Each page is rendered once, on its first tile, and its bytes are reused for the
            // rest.
            rendered ??= renderPage(clean);
            using var stream = new MemoryStream(rendered);
            using var image = System.Drawing.Image.FromStream(stream);
            // The clip cuts the enlarged page to the margin area, so only this tile's part reaches
            // the paper.
            e.Graphics!.SetClip(area);
            Draw(e.Graphics, image, place, options.Grayscale);

            // After the last tile (columns × rows), the cache is cleared and the next page begins.
            if (++tile >= columns * rows)
            {
                tile = 0;
                rendered = null;
                pageIndex++;
            }
            e.HasMorePages = pageIndex < options.Pages.Count;
        };

        document.Print();
    }

    private static void Draw(System.Drawing.Graphics graphics, System.Drawing.Image image,
        SheetRect place, bool grayscale)
    {
        // Coordinates are truncated to whole units, and width and height are kept at least 1.
        var target = new System.Drawing.Rectangle((int)place.X, (int)place.Y,
            Math.Max(1, (int)place.Width), Math.Max(1, (int)place.Height));
        if (!grayscale)
        {
            graphics.DrawImage(image, target);
            return;
        }

        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        // Each output colour channel becomes 0.299 R + 0.587 G + 0.114 B, a luma-weighted grey,
        // while alpha passes through unchanged.
        attributes.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
            new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
            new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { 0f, 0f, 0f, 0f, 1f },
        }));
        graphics.DrawImage(image, target, 0, 0, image.Width, image.Height,
            System.Drawing.GraphicsUnit.Pixel, attributes);
    }
}
