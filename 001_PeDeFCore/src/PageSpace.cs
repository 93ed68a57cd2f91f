using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PeDeF.Core;

/// <summary>
/// Describes the coordinate transform between normalized page coordinates (0–1,
/// top-left) and PDF user space (points, origin bottom-left).
///
/// The normalized space is the *visually rendered* page - top-left origin, with any
/// <c>/Rotate</c> already applied. <see cref="ToUser"/>/<see cref="ToNormalized"/>
/// therefore map between that visual space and raw content-stream user space
/// (always unrotated points), honoring <c>/CropBox</c> and a translated
/// <c>/MediaBox</c> origin.
/// </summary>
public readonly record struct PageSpace(
    double OriginX,
    double OriginY,
    double Width,
    double Height,
    int Rotation)
{
    /// <summary>Visually rendered page width (swapped for 90/270 rotation).</summary>
    public double VisualWidth => Rotation is 90 or 270 ? Height : Width;

    /// <summary>Visually rendered page height (swapped for 90/270 rotation).</summary>
    public double VisualHeight => Rotation is 90 or 270 ? Width : Height;

    /// <summary>
    /// Uses the page's <c>/CropBox</c> (origin not assumed to be 0,0), falling
    /// back to <see cref="PdfPage.MediaBox"/> when no explicit
    /// <c>/CropBox</c> is set - a page without <c>/CropBox</c> must not leak the
    /// CropBox accessor's own 0,0 default.
    /// </summary>
    public static PageSpace Of(PdfPage page)
    {
        // An explicit /CropBox wins; otherwise the MediaBox is used, and both may have a non-zero
        // origin.
        var box = page.Elements.ContainsKey("/CropBox") ? page.CropBox : page.MediaBox;
        // min/max normalizes boxes with flipped corners too.
        var originX = Math.Min(box.X1, box.X2);
        var originY = Math.Min(box.Y1, box.Y2);
        var width = Math.Abs(box.X2 - box.X1);
        var height = Math.Abs(box.Y2 - box.Y1);
        // /Rotate may be any multiple of 90 (e.g. 720/-180); every switch below (and
        // VisualWidth above) matches exact values, so normalize into [0,360) first.
        var rotation = ((page.Elements.GetInteger("/Rotate") % 360) + 360) % 360;
        // A value such as 45 is replaced by 0, so callers only ever see 0, 90, 180 or 270.
        if (rotation % 90 != 0)
        {
            rotation = 0; // not a valid PDF rotation value - safe fallback
        }

        return new PageSpace(originX, originY, width, height, rotation);
    }

    /// <summary>
    /// Normalized visual coordinates (0–1, top-left of the *rendered* page) to PDF
    /// user space (points, origin/rotation-aware).
    /// </summary>
    public (double UserX, double UserY) ToUser(double nx, double ny)
    {
        (double dx, double dyFromBottom) = Rotation switch
        {
            // Where each rendered-space axis comes from in the unrotated page
            // (/Rotate turns the rendered page clockwise).
            90 => (ny * Width, nx * Height),
            180 => ((1 - nx) * Width, ny * Height),
            270 => ((1 - ny) * Width, (1 - nx) * Height),
            _ => (nx * Width, (1 - ny) * Height),
        };
        // Example: an A4 page with width 595, height 842 and no rotation maps (0.5, 0.25) to
        // (297.5, 631.5), plus the box origin.
        return (OriginX + dx, OriginY + dyFromBottom);
    }

    /// <summary>
    /// Inverse of <see cref="ToUser"/>: PDF user space back to normalized visual
    /// coordinates. A degenerate <see cref="PageSpace"/> (zero/negative width or
    /// height) maps everything to the visual (0,0) corner rather than dividing by
    /// zero into NaN/Infinity.
    /// </summary>
    public (double Nx, double Ny) ToNormalized(double userX, double userY)
    {
        // Returns early rather than dividing by a zero width or height.
        if (Width <= 0 || Height <= 0)
        {
            return (0, 0);
        }

        var dx = userX - OriginX;
        var dyFromBottom = userY - OriginY;
        return Rotation switch
        {
            90 => (dyFromBottom / Height, dx / Width),
            180 => (1 - (dx / Width), dyFromBottom / Height),
            270 => (1 - (dyFromBottom / Height), 1 - (dx / Width)),
            _ => (dx / Width, 1 - (dyFromBottom / Height)),
        };
    }

    /// <summary>
    /// Matrix for an <see cref="XGraphics"/> of the page, which measures down from
    /// <paramref name="graphicsHeight"/> (the page's height) and ignores <c>/Rotate</c> and the box
    /// origin: after it, the graphics draws in points of the rendered page (top left, turned with it).
    /// </summary>
    public XMatrix ToGraphics(double graphicsHeight)
    {
        // Where the origin and one point along each axis of the rendered page land in user space;
        // the graphics' y runs down, so its differences change sign.
        var (ox, oy) = ToUser(0, 0);
        var (xx, xy) = ToUser(1 / VisualWidth, 0);
        var (yx, yy) = ToUser(0, 1 / VisualHeight);
        return new XMatrix(xx - ox, oy - xy, yx - ox, oy - yy, ox, graphicsHeight - oy);
    }

    /// <summary>
    /// Maps a normalized rectangle (top-left origin) to a PDF user-space
    /// rectangle (left/bottom/right/top points, normalized min/max). Inverse of
    /// <see cref="ToNormalizedRect"/>.
    /// </summary>
    public (double Left, double Bottom, double Right, double Top) ToUserRect(
        double nx, double ny, double nw, double nh)
    {
        var (lx, by) = ToUser(nx, ny);
        // With rotation, the two mapped corners can swap sides, so min/max below restores left <
        // right and bottom < top.
        var (rx, ty) = ToUser(nx + nw, ny + nh);
        return (Math.Min(lx, rx), Math.Min(by, ty), Math.Max(lx, rx), Math.Max(by, ty));
    }

    /// <summary>Inverse of <see cref="ToUserRect"/>: a PDF user-space rectangle
    /// back to the normalized (top-left) space.</summary>
    public (double Nx, double Ny, double Nw, double Nh) ToNormalizedRect(
        double left, double bottom, double right, double top)
    {
        var (ax, ay) = ToNormalized(left, bottom);
        var (bx, by) = ToNormalized(right, top);
        // Works for any rotation, because each corner is normalized independently and then ordered
        // again.
        return (Math.Min(ax, bx), Math.Min(ay, by), Math.Abs(bx - ax), Math.Abs(by - ay));
    }
}
