using System;
using System.Collections.Generic;
using System.Linq;

namespace PeDeF.Printing;

/// <summary>
/// Pure sheet/tile layout math.
/// Coordinates are in output units with a TOP-LEFT origin (y grows down).
/// </summary>
public static class SheetLayout
{
    /// <summary>Slot value meaning "leave empty" (booklet padding).</summary>
    public const int Blank = -1;

    /// <summary>(columns, rows) for a given pages-per-sheet value.</summary>
    public static (int Cols, int Rows) Grid(int pagesPerSheet) => pagesPerSheet switch
    {
        2 => (2, 1),
        4 => (2, 2),
        6 => (3, 2),
        9 => (3, 3),
        16 => (4, 4),
        _ => (1, 1)
    };

    /// <summary>Auto-orientation prefers landscape for 2-up/6-up.</summary>
    public static bool PrefersLandscape(int pagesPerSheet) => pagesPerSheet is 2 or 6;

    /// <summary>
    /// Sheets as lists of page indices (-1 = blank) in reading order,
    /// booklet-aware. Empty inner list never produced.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> Sheets(PrintOptions options)
    {
        // Booklet ordering ignores Reverse. With no pages the loop never runs, so no sheets are
        // returned.
        if (options.Booklet)
        {
            // Saddle stitch: each sheet has a FRONT (last unused, first unused)
            // and a BACK (next first, next last) pair of pages.
            var list = options.Pages.ToList();
            // Pad with blanks until a multiple of 4.
            while (list.Count % 4 != 0)
                list.Add(Blank);
            var sheets = new List<IReadOnlyList<int>>();
            // Example: 5 pages pad to [0,1,2,3,4,-1,-1,-1], giving sheets (-1,0), (1,-1), (-1,2),
            // (3,4).
            for (var k = 0; k < list.Count / 4; k++)
            {
                // front
                sheets.Add(new[] { list[list.Count - (1 + 2 * k)], list[2 * k] });
                // back
                sheets.Add(new[] { list[2 * k + 1], list[list.Count - (2 + 2 * k)] });
            }
            return sheets;
        }

        // Unlisted pages-per-sheet values fall back to one page per sheet.
        var (cols, rows) = Grid(options.PagesPerSheet);
        var size = cols * rows;
        // The last sheet may hold fewer than size pages.
        var result = options.Pages.Chunk(size).Select(chunk => (IReadOnlyList<int>)chunk).ToList();
        if (options.Reverse)
        {
            // Only sheet order is reversed; pages within a sheet keep reading order.
            result.Reverse();
        }
        return result;
    }

    /// <summary>
    /// Poster mode: number of sheets (columns, rows) needed to cover the page
    /// enlarged by the scale percentage.
    /// <paramref name="unitsPerPoint"/> is page points -> output units.
    /// </summary>
    public static (int Cols, int Rows) PosterGrid(PrintOptions options, SheetRect area,
        double pageWidthPt, double pageHeightPt, double unitsPerPoint)
    {
        var (pw, ph) = PosterSize(options, pageWidthPt, pageHeightPt, unitsPerPoint);
        // The 0.01 slack stops a ratio that rounds just above a whole number from adding a nearly
        // empty row or column.
        var cols = Math.Max(1, (int)Math.Ceiling(pw / area.Width - 0.01));
        var rows = Math.Max(1, (int)Math.Ceiling(ph / area.Height - 0.01));
        return (cols, rows);
    }

    public static SheetRect PosterPlace(PrintOptions options, SheetRect area, int column, int row,
        double pageWidthPt, double pageHeightPt, double unitsPerPoint)
    {
        var (pw, ph) = PosterSize(options, pageWidthPt, pageHeightPt, unitsPerPoint);
        // Shifts the enlarged page up and left by whole tiles, so the part inside area is this
        // tile.
        return new SheetRect(area.X - column * area.Width, area.Y - row * area.Height, pw, ph);
    }

    private static (double W, double H) PosterSize(PrintOptions options, double pageWidthPt,
        double pageHeightPt, double unitsPerPoint)
    {
        // Poster scale is clamped to 100..1000%, unlike Custom's 10..400% in Place.
        var s = unitsPerPoint * Math.Clamp(options.ScalePercent, 100, 1000) / 100.0;
        return (pageWidthPt * s, pageHeightPt * s);
    }

    /// <summary>Sheet orientation (landscape) given options and first page size.</summary>
    public static bool Landscape(PrintOptions options, double firstPageWidth, double firstPageHeight) =>
        options.Orientation switch
        {
            PrintOrientation.Portrait => false,
            PrintOrientation.Landscape => true,
            _ => options.Booklet || (options.PagesPerSheet > 1
                ? PrefersLandscape(options.PagesPerSheet)
                : firstPageWidth > firstPageHeight)
        };

    /// <summary>
    /// Destination rect (output units, top-left origin) for the page in
    /// <paramref name="slot"/> of a sheet area. Applies uniform scaling per
    /// scale mode and centers both axes.
    /// </summary>
    public static SheetRect Place(PrintOptions options, SheetRect area, int slot,
        double pageWidthPt, double pageHeightPt, double unitsPerPoint)
    {
        int cols, rows;
        // Booklet sheets are always two slots side by side, whatever PagesPerSheet says.
        if (options.Booklet)
        {
            (cols, rows) = (2, 1);
        }
        else
        {
            (cols, rows) = Grid(options.PagesPerSheet);
        }

        // 3% gutter between cells for multi-page grid layouts.
        var cellW = area.Width / cols;
        var cellH = area.Height / rows;
        // Each multi-cell axis shrinks the cell to 97% and offsets it by 1.5%. Example: width 600
        // over 2 columns gives 300-wide cells, 291 wide at 4.5 in.
        var gutterX = cols > 1 ? cellW * 0.03 / 2.0 : 0.0;
        var gutterY = rows > 1 ? cellH * 0.03 / 2.0 : 0.0;
        var cell = new SheetRect(
            area.X + (slot % cols) * cellW + gutterX,
            area.Y + (slot / cols) * cellH + gutterY,
            cellW * (cols > 1 ? 0.97 : 1.0),
            cellH * (rows > 1 ? 0.97 : 1.0));

        var fit = Math.Min(cell.Width / pageWidthPt, cell.Height / pageHeightPt);
        // Scaling options only apply to a single page per sheet; grid cells always fit.
        var scale = cols * rows > 1
            ? fit
            : options.Scaling switch
            {
                PrintScaling.Actual => unitsPerPoint,
                PrintScaling.Custom => unitsPerPoint * Math.Clamp(options.ScalePercent, 10, 400) / 100.0,
                _ => fit
            };

        var w = pageWidthPt * scale;
        var h = pageHeightPt * scale;
        return new SheetRect(
            cell.X + (cell.Width - w) / 2.0,
            cell.Y + (cell.Height - h) / 2.0,
            w, h);
    }
}
