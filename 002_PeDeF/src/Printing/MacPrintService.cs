/*
 * Lists macOS print queues, their paper sizes and duplex support, and prints a job by building one
 * PDF of finished sheets and passing it to lp. Queue names and the default queue come from libcups
 * through P/Invoke. Paper and duplex choices are parsed from lpoptions output, and each PPD size
 * name is turned into a size with pwgMediaForPPD. Print picks the paper, lays out normal or poster
 * sheets with PdfSharp from page PNGs, and writes the PDF to an owner-only temporary file. It then
 * runs lp with copies, collation, sides and media options, and deletes the file afterwards, even
 * if lp fails.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using PeDeF.Core;

namespace PeDeF.Printing;

/// <summary>
/// macOS printing: CUPS enumerates and names the queues, the raw PDF is
/// assembled in a file and handed to "lp" as one job.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public static class MacPrintService {
    private const string Cups = "/usr/lib/libcups.2.dylib";
    /// <summary>
    /// The margin is applied to every edge by PrintArea; at 72 points per inch, 18 pt is a quarter
    /// inch.
    /// </summary>
    private const double MarginPt = 18;
    private const double PointsPerInch = 72;
    // PWG media sizes are given in hundredths of a millimetre
    private const double HundredthsMmPerInch = 2540;

    /// <summary>
    /// The fields are read in declaration order from the unmanaged array, and Destinations steps
    /// through the array by Marshal.SizeOf&lt;CupsDest&gt;() per entry, so this layout sets both
    /// the offsets and the stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CupsDest {
        public nint Name;
        public nint Instance;
        public int IsDefault;
        public int NumOptions;
        public nint Options;
    }

    // pwg_media_t; only width and length are read
    [StructLayout(LayoutKind.Sequential)]
    private struct PwgMedia {
        public nint Pwg;
        public nint Legacy;
        public nint Ppd;
        public int Width;
        public int Length;
    }

    [DllImport(Cups)]
    private static extern int cupsGetDests2(nint http, out nint dests);

    [DllImport(Cups)]
    private static extern void cupsFreeDests(int count, nint dests);

    [DllImport(Cups)]
    private static extern nint pwgMediaForPPD(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string ppd);

    // (name, is default) for every installed queue
    private static List<(string, bool)> Destinations() {
        // A zero connection handle is passed, and the count sizes both the loop and the later
        // free; Math.Max keeps the list capacity from going negative.
        int count = cupsGetDests2(nint.Zero, out nint dests);
        var result = new List<(string, bool)>(Math.Max(count, 0));
        try {
            for (int index = 0; index < count; index++) {
                var item = Marshal.PtrToStructure<CupsDest>(
                    dests + index * Marshal.SizeOf<CupsDest>());
                // Entries with a non-null instance are skipped, so only base queues are listed and
                // an instance never shows up as a second copy of its queue.
                if (item.Instance != nint.Zero) {
                    continue;
                }
                string? name = Marshal.PtrToStringUTF8(item.Name);
                if (!string.IsNullOrEmpty(name)) {
                    result.Add((name, item.IsDefault != 0));
                }
            }
        } finally {
            // The names were already copied into managed strings, so freeing the CUPS array here,
            // even after a marshalling exception, leaves the result intact.
            cupsFreeDests(count, dests);
        }
        return result;
    }

    public static IReadOnlyList<string> InstalledPrinters() =>
        Destinations().Select(d => d.Item1).ToList();

    /// <summary>
    /// When no queue is flagged as default, FirstOrDefault returns (null, false), so the result is
    /// null.
    /// </summary>
    public static string? DefaultPrinter() =>
        Destinations().FirstOrDefault(d => d.Item2).Item1;

    /// <summary>Media sizes the queue's PPD offers; the names are what lp's
    /// media option takes back.</summary>
    public static IReadOnlyList<(string Name, int WidthMm, int HeightMm)>
        PaperSizes(string printerName) {
        // Only PageSize names that pwgMediaForPPD resolves are kept. Hundredths of a millimetre
        // are rounded to whole millimetres, so 21000 x 29700 becomes 210 x 297, in lpoptions order
        // with the default first.
        var choices = Choices(PrinterOptions(printerName), "PageSize");
        return choices
            .Select(name => (name, MediaSizeHundredthsMm(name)))
            .Where(p => p.Item2 != null)
            .Select(p => (
                p.Item1,
                (int)Math.Round(p.Item2!.Value.width / 100),
                (int)Math.Round(p.Item2!.Value.height / 100)))
            .ToList();
    }

    /// <summary>
    /// Duplex counts as available only when the queue's Duplex keyword offers DuplexNoTumble.
    /// </summary>
    public static bool CanDuplex(string printerName) =>
        Choices(PrinterOptions(printerName), "Duplex").Contains("DuplexNoTumble");

    /// <summary>The values of one keyword in lpoptions -l output, the default
    /// first with its star stripped.</summary>
    public static IReadOnlyList<string> Choices(string lpoptionsOutput,
        string keyword) {
        // Only the first line whose keyword, the text before any slash, matches exactly is used.
        // For the values "Letter *A4 Custom.WxH Legal" the result is A4, Letter, Legal. If no line
        // matches, the list is empty.
        foreach (var line in lpoptionsOutput.Split('\n')) {
            int colon = line.IndexOf(':');
            if (colon < 0 || line[..colon].Split('/')[0] != keyword) {
                continue;
            }
            string[] values =
                line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return values.Where(v => v.StartsWith('*')).Select(v => v[1..])
                .Concat(values.Where(v => !v.StartsWith('*')))
                .Where(v => !v.StartsWith("Custom.", StringComparison.Ordinal))
                .ToList();
        }
        return Array.Empty<string>();
    }

    private static string PrinterOptions(string printerName) =>
        Run("/usr/bin/lpoptions", new[] { "-p", printerName, "-l" });

    /// <summary>
    /// Returns null when the name is unknown to CUPS or when either dimension is not positive.
    /// </summary>
    private static (double width, double height)? MediaSizeHundredthsMm(
        string ppdName) {
        nint media = pwgMediaForPPD(ppdName);
        if (media == nint.Zero) {
            return null;
        }
        var parsed = Marshal.PtrToStructure<PwgMedia>(media);
        return parsed.Width > 0 && parsed.Length > 0
            ? (parsed.Width, parsed.Length)
            : null;
    }

    public static void Print(
        PrintOptions options,
        Func<int, byte[]> renderPage,
        Func<int, (double widthPt, double heightPt)> pageSizePt) {
        // without a chosen paper the queue's first media choice is used
        string? paper = options.PaperName
            ?? PaperSizes(options.PrinterName).Select(p => p.Name).FirstOrDefault();
        (double width, double height) paperPt =
            paper is not null && MediaSizeHundredthsMm(paper) is var mm && mm != null
                ? (mm.Value.width * PointsPerInch / HundredthsMmPerInch,
                   mm.Value.height * PointsPerInch / HundredthsMmPerInch)
                : PageSize.A4; // A4 as last resort
        // The whole PDF is built in memory before any file is created, so a layout or render error
        // never leaves a temporary file behind.
        byte[] pdf = SheetsPdf(options, paperPt, renderPage, pageSizePt);
        string tempFile = Path.Combine(
            Path.GetTempPath(), "PeDeF-print-" + Guid.NewGuid().ToString("N") + ".pdf");
        try {
            // CreateNew fails instead of overwriting an existing path, and the file is created
            // with read and write access for its owner only.
            var fileOptions = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            };
            using (var stream = new FileStream(tempFile, fileOptions)) {
                stream.Write(pdf);
            }
            // Copies are clamped to 1 through 999, so 0 becomes 1 and 5000 becomes 999. Invariant
            // formatting keeps the number as plain digits.
            var arguments = new List<string>
            {
                "-d", options.PrinterName,
                "-n", Math.Clamp(options.Copies, 1, 999)
                    .ToString(CultureInfo.InvariantCulture),
                "-o", options.Collate ? "collate=true" : "collate=false",
                "-o",
                // a booklet sheet always turns on its short edge,
                // whatever duplex setting the queue defaults to
                "sides=" + (options.Booklet
                    ? "two-sided-short-edge"
                    : options.Sides switch
                    {
                        PrintSides.LongEdge => "two-sided-long-edge",
                        PrintSides.ShortEdge => "two-sided-short-edge",
                        _ => "one-sided",
                    }),
                "-t", "PeDeF"
            };
            // With no paper name the media option is left out and the queue applies its own
            // default.
            if (paper is not null) {
                arguments.AddRange(new[] { "-o", "media=" + paper });
            }
            // The "--" ends the options, so lp always reads the temporary path as a file name and
            // never as an option.
            arguments.AddRange(new[] { "--", tempFile });
            Run("/usr/bin/lp", arguments);
        } finally {
            // The file is deleted whether or not lp succeeded. Run throws on a non-zero exit code,
            // and that exception passes through this finally block.
            File.Delete(tempFile);
        }
    }

    /// <summary>The raw PDF lp receives, with every sheet laid out here.</summary>
    public static byte[] SheetsPdf(
        PrintOptions options,
        (double width, double height) paperPt,
        Func<int, byte[]> renderPage,
        Func<int, (double widthPt, double heightPt)> pageSizePt) {
        // Poster printing and the normal layout are mutually exclusive. If either one adds no
        // page, an exception with a localized message is thrown.
        using var pdf = new PdfDocument();
        if (options.Poster) {
            AddPosterSheets(pdf, options, paperPt, renderPage, pageSizePt);
        } else {
            AddSheets(pdf, options, paperPt, renderPage, pageSizePt);
        }
        if (pdf.PageCount == 0) {
            throw new InvalidOperationException(Loc.T("Keine Seiten zum Drucken."));
        }
        using var output = new MemoryStream();
        // The false argument leaves the MemoryStream open, so ToArray can still read the saved
        // bytes.
        pdf.Save(output, false);
        return output.ToArray();
    }

    private static void AddSheets(
        PdfDocument document,
        PrintOptions options,
        (double width, double height) paperPt,
        Func<int, byte[]> renderPage,
        Func<int, (double widthPt, double heightPt)> pageSizePt) {
        // Each sheet lists page indices by slot, with -1 marking an empty slot. The first real
        // page sets the sheet's orientation. A fully blank sheet uses a 1 x 1.4 placeholder, which
        // is taller than wide.
        foreach (var sheet in SheetLayout.Sheets(options)) {
            int first = sheet.FirstOrDefault(p => p != -1, -1);
            (double sheetWidth, double sheetHeight) = first != -1
                ? pageSizePt(first) : (1d, 1.4d);
            var landscape = SheetLayout.Landscape(options, sheetWidth, sheetHeight);
            var paper = Oriented(paperPt, landscape);
            // The graphics object is disposed at the end of each sheet's loop, before the next
            // page is added.
            using var gfx = NewSheet(document, paper);
            var printArea = PrintArea(paper);
            // The slot index, not the page number, tells SheetLayout.Place where the page goes, so
            // empty slots still hold their place in the layout.
            for (int index = 0; index < sheet.Count; index++) {
                if (sheet[index] == -1) {
                    continue;
                }
                var pageSize = pageSizePt(sheet[index]);
                Draw(gfx, renderPage(sheet[index]),
                    SheetLayout.Place(options, printArea, index,
                        pageSize.widthPt, pageSize.heightPt, 1), options.Grayscale);
            }
        }
    }

    private static void AddPosterSheets(
        PdfDocument document,
        PrintOptions options,
        (double width, double height) paperPt,
        Func<int, byte[]> renderPage,
        Func<int, (double widthPt, double heightPt)> pageSizePt) {
        foreach (int index in options.Pages) {
            (double width, double height) = pageSizePt(index);
            var paper = Oriented(paperPt, SheetLayout.Landscape(options, width, height));
            var (columns, rows) = SheetLayout.PosterGrid(
                options, PrintArea(paper), width, height, 1);
            // rendered once for the whole poster
            byte[] png = renderPage(index);
            // Tiles run row by row. With 3 columns, tile 4 is column 4 % 3 = 1 and row 4 / 3 = 1.
            for (int tile = 0; tile < columns * rows; tile++) {
                using var gfx = NewSheet(document, paper);
                var printArea = PrintArea(paper);
                // Each tile draws the whole page at its poster offset, so clipping to the print
                // area keeps the overflow out of the margins.
                gfx.IntersectClip(
                    new XRect(printArea.X, printArea.Y, printArea.Width,
                        printArea.Height));
                Draw(gfx, png,
                    SheetLayout.PosterPlace(
                        options, printArea, tile % columns, tile / columns,
                        width, height, 1), options.Grayscale);
            }
        }
    }

    /// <summary>The paper turned to landscape or portrait.</summary>
    private static (double width, double height) Oriented(
        (double width, double height) paper, bool landscape) =>
        landscape != paper.width > paper.height
            ? (paper.height, paper.width) : paper;

    /// <summary>
    /// For A4 portrait (about 595.3 x 841.9 pt) this gives a rectangle at (18, 18) sized about
    /// 559.3 x 805.9 pt.
    /// </summary>
    private static SheetRect PrintArea((double width, double height) paper) =>
        new(MarginPt, MarginPt, paper.width - 2 * MarginPt,
            paper.height - 2 * MarginPt);

    /// <summary>
    /// The returned graphics object draws on the new page, and the caller must dispose it.
    /// </summary>
    private static XGraphics NewSheet(
        PdfDocument document, (double width, double height) paper) {
        var page = document.AddPage();
        page.Width = XUnit.FromPoint(paper.width);
        page.Height = XUnit.FromPoint(paper.height);
        return XGraphics.FromPdfPage(page);
    }

    private static void Draw(XGraphics gfx, byte[] png, SheetRect place,
        bool grayscale) {
        // The PNG is decoded, optionally turned to gray, and re-encoded as a JPEG at quality 92
        // for embedding. A PNG that cannot be decoded throws InvalidDataException. Width and
        // height are kept at 1 pt or more.
        using var bitmap = SKBitmap.Decode(png) ?? throw new InvalidDataException();
        using SKBitmap? gray = grayscale ? ToGray(bitmap) : null;
        using SKData data = (gray ?? bitmap).Encode(SKEncodedImageFormat.Jpeg, 92);
        using var stream = new MemoryStream(data.ToArray());
        using XImage image = XImage.FromStream(stream);
        gfx.DrawImage(image, place.X, place.Y,
            Math.Max(1, place.Width), Math.Max(1, place.Height));
    }

    // luminance weights
    private static SKBitmap ToGray(SKBitmap source) {
        // Each of the three color rows in the matrix writes the same weighted sum to R, G and B,
        // and the last row passes alpha through unchanged.
        var gray = new SKBitmap(source.Width, source.Height, false);
        using var canvas = new SKCanvas(gray);
        using var paint = new SKPaint {
            ColorFilter = SKColorFilter.CreateColorMatrix(new float[] {
                0.299f, 0.587f, 0.114f, 0, 0,
                0.299f, 0.587f, 0.114f, 0, 0,
                0.299f, 0.587f, 0.114f, 0, 0,
                0,      0,      0,      1, 0,
            }),
        };
        using var snapshot = SKImage.FromBitmap(source);
        canvas.DrawImage(snapshot, 0, 0, SKSamplingOptions.Default, paint);
        return gray;
    }

    private static string Run(string program, IEnumerable<string> arguments) {
        var info = new ProcessStartInfo(program)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string argument in arguments) {
            info.ArgumentList.Add(argument);
        }
        using var process = Process.Start(info)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither redirected pipe can fill up and block the child process.
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) {
            string message = errors.Result.Trim();
            // The trimmed stderr text is the exception message; when stderr is empty, the program
            // path and exit code are used instead.
            throw new InvalidOperationException(
                message.Length > 0 ? message : program + " " + process.ExitCode);
        }
        return output;
    }
}
