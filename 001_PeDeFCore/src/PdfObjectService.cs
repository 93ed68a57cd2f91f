using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// lists pictures independently of any external tools and repositions or deletes them again
/// by changing the page content stream itself. this is what makes it possible to move a
/// picture exactly, not just hide it behind a cover rectangle
/// </summary>
public static class PdfObjectService
{
    /// <summary>
    /// returns every picture drawn on a page, in normalized top-left page coordinates.
    /// the index is stable: it refers to the same picture in
    /// <see cref="MoveImage"/> and <see cref="DeleteImage"/>
    /// </summary>
    public static IReadOnlyList<PageObject> ListImages(byte[] pdf)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        using PdfDocument doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
        List<PageObject> result = [];
        for (int p = 0; p < doc.PageCount; p++)
        {
            PdfPage page = doc.Pages[p];
            PageSpace space = PageSpace.Of(page);
            List<Found> found = Find(page);
            for (int i = 0; i < found.Count; i++)
            {
                (double x0, double y0, double x1, double y1) = Bounds(found[i].Placement);
                (double nx, double ny, double nw, double nh) = space.ToNormalizedRect(x0, y0, x1, y1);
                // i is the per-page order of image draws, the same order Locate uses, so a (page,
                // index) pair from here selects the same picture later
                result.Add(new PageObject(p, i, nx, ny, nw, nh));
            }
        }
        return result;
    }

    /// <summary>
    /// moves one picture to the rectangle given in normalized top-left page coordinates.
    /// the picture is scaled so that its bounding box fills the requested rectangle
    /// </summary>
    public static byte[] MoveImage(byte[] pdf, int pageIndex, int index, double x, double y, double width, double height)
    {
        using PdfDocument doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        (PdfPage page, Found image) = Locate(doc, pageIndex, index);

        (double minX, double minY, double maxX, double maxY) = Bounds(image.Placement);
        (double tx0, double ty0, double tx1, double ty1) = PageSpace.Of(page).ToUserRect(x, y, width, height);

        double currentWidth = maxX - minX;
        double currentHeight = maxY - minY;
        // a picture that is flat in either direction, or whose placement cannot be inverted,
        // cannot be mapped onto a new rectangle
        if (currentWidth <= 0 || currentHeight <= 0 || image.Placement.Inverse() is null)
        {
            throw new InvalidOperationException(Loc.T("Dieses Bild lässt sich nicht verschieben."));
        }

        // the scale factors stretch the bounding box independently per axis, so the aspect ratio
        // follows the requested rectangle, not the picture
        double sx = (tx1 - tx0) / currentWidth;
        double sy = (ty1 - ty0) / currentHeight;

        // maps the current bounding box onto the target rectangle in user space
        Matrix local = new(sx, 0, 0, sy, tx0 - minX * sx, ty0 - minY * sy);
        // the picture's new placement in user space
        Matrix placement = Matrix.Multiply(image.Placement, local);

        // the draw leaves its place, and with it any clip around it there, and is drawn again on
        // top of the page: the page's own content is wrapped in "q ... Q", so the new draw starts
        // from the page's initial state, where its placement is plain user space
        image.Sequence.RemoveAt(image.Position);
        Write(image);
        page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\nq " + placement.ToOperands() + " cm " + image.Name + " Do Q\n"));
        return Save(doc);
    }

    /// <summary>
    /// removes one picture again. other pages and other, untouched content are left exactly
    /// as they were
    /// </summary>
    public static byte[] DeleteImage(byte[] pdf, int pageIndex, int index)
    {
        using PdfDocument doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        (PdfPage page, Found image) = Locate(doc, pageIndex, index);

        // only the Do operator is removed; any q, cm or Q around it stays, which is harmless
        // because without a draw they paint nothing
        image.Sequence.RemoveAt(image.Position);
        Write(image);

        // drawing the same picture more than once is legal, and pages may share one resource
        // dictionary, so the resource is dropped only once no remaining draw on any page
        // references that name any longer
        bool unused = doc.Pages.Cast<PdfPage>().SelectMany(Find).All(other => other.Name != image.Name);
        if (unused && Deref(Deref(page.Elements["/Resources"])?.Elements["/XObject"]) is { } xobjects)
        {
            xobjects.Elements.Remove(image.Name);
        }

        return Save(doc);
    }

    private static (PdfPage Page, Found Image) Locate(PdfDocument doc, int pageIndex, int index)
    {
        if (pageIndex < 0 || pageIndex >= doc.PageCount)
        {
            throw new ArgumentOutOfRangeException(nameof(pageIndex), Loc.F($"Seite {pageIndex} existiert nicht."));
        }

        PdfPage page = doc.Pages[pageIndex];
        List<Found> found = Find(page);
        if (index < 0 || index >= found.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), Loc.T("Bild nicht gefunden."));
        }

        return (page, found[index]);
    }

    /// <summary>
    /// walks a page's content streams with a proper content stream parser and collects every
    /// "/Image" draw, together with the matrix that was in effect when it was drawn
    /// </summary>
    private static List<Found> Find(PdfPage page)
    {
        List<Found> result = [];
        PdfDictionary? xobjects = Deref(Deref(page.Elements["/Resources"])?.Elements["/XObject"]);
        if (xobjects is null)
        {
            return result;
        }

        // the matrix and the save stack carry over from one content stream to the next, because a
        // page's streams are drawn as one concatenated sequence
        Matrix ctm = Matrix.Identity;
        Stack<Matrix> saved = new();

        // this cast assumes PDFsharp exposes the page contents as an array, even for a page with a
        // single stream
        PdfArray contents = (PdfArray)page.Contents;
        foreach (PdfItem item in contents.Elements)
        {
            PdfDictionary? content = Deref(item);
            if (content?.Stream is null)
            {
                continue;
            }

            CSequence sequence;
            try
            {
                sequence = ContentReader.ReadContent(content.Stream.UnfilteredValue);
            }
            catch (Exception ex) when (ex is ContentReaderException or InvalidOperationException or ArgumentException)
            {
                // a malformed content stream must not abort listing all remaining pictures
                continue;
            }

            for (int i = 0; i < sequence.Count; i++)
            {
                if (sequence[i] is not COperator op)
                {
                    continue;
                }

                switch (op.Name)
                {
                    case "q":
                        saved.Push(ctm);
                        break;

                    case "Q":
                        // an unbalanced Q is ignored instead of throwing, so a stream with extra
                        // restores can still be listed
                        if (saved.Count > 0)
                        {
                            ctm = saved.Pop();
                        }
                        break;

                    case "cm":
                        double[]? cm = Numbers(op);
                        if (cm is { Length: 6 })
                        {
                            // the new matrix is applied before the current one, matching PDF's
                            // rule that cm prepends to the current transformation
                            ctm = Matrix.Multiply(new Matrix(cm[0], cm[1], cm[2], cm[3], cm[4], cm[5]), ctm);
                        }
                        break;

                    case "Do":
                        if (op.Operands.Count != 1 || op.Operands[0] is not CName cname)
                        {
                            break;
                        }

                        PdfDictionary? xobject = Deref(xobjects.Elements[cname.Name]);
                        if (xobject?.Elements.GetName("/Subtype") == "/Image")
                        {
                            // i is the position of the Do operator in this parsed sequence, which
                            // is what Move and Delete insert around or remove
                            result.Add(new Found(content, sequence, i, ctm, cname.Name));
                        }
                        break;
                }
            }
        }

        return result;
    }

    private static double[]? Numbers(COperator op)
    {
        double[] result = new double[op.Operands.Count];
        for (int i = 0; i < result.Length; i++)
        {
            if (op.Operands[i] is CReal r)
            {
                result[i] = r.Value;
            }
            else if (op.Operands[i] is CInteger n)
            {
                result[i] = n.Value;
            }
            else
            {
                // any operand that is not a number makes the whole operator unusable, so cm with a
                // name or string operand leaves the matrix unchanged
                return null;
            }
        }

        return result;
    }

    /// <summary>
    /// the axis-aligned bounding box of the picture as PDF draws it: the four corners of the
    /// unit square, after the picture's placement matrix, reduced to their extremes
    /// </summary>
    private static (double X, double Y, double X2, double Y2) Bounds(Matrix placement)
    {
        (double X, double Y)[] corners =
        [
            placement.Apply(0, 0),
            placement.Apply(1, 0),
            placement.Apply(0, 1),
            placement.Apply(1, 1)
        ];

        // the four corners of the image's unit square are all taken because a rotated or skewed
        // placement can put the extremes at any corner
        return (corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y));
    }

    /// <summary>
    /// writes the changed operator sequence back, and keeps the stream self-consistent:
    /// a compressed stream that is rewritten from an uncompressed parser output would
    /// otherwise claim a filter it no longer matches
    /// </summary>
    private static void Write(Found image)
    {
        image.Content.Stream.Value = image.Sequence.ToContent();
        // the content is written back unfiltered, so the old filter and its parameters must go, or
        // readers would try to decompress plain text
        image.Content.Elements.Remove("/Filter");
        image.Content.Elements.Remove("/DecodeParms");
        image.Content.Elements.SetInteger("/Length", image.Content.Stream.Value.Length);
    }

    private sealed record Found(PdfDictionary Content, CSequence Sequence, int Position, Matrix Placement, string Name);

    private static PdfDictionary? Deref(PdfItem? item) => item switch
    {
        PdfReference r => r.Value as PdfDictionary,
        PdfDictionary d => d,
        _ => null
    };

    private static byte[] Save(PdfDocument doc)
    {
        using MemoryStream ms = new();
        // saving without closing leaves the document to the using block that owns it
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private readonly record struct Matrix(double A, double B, double C, double D, double E, double F)
    {
        public static Matrix Identity => new(1, 0, 0, 1, 0, 0);

        /// <summary>
        /// concatenation: the point is first transformed by
        /// <paramref name="first"/>, then by <paramref name="second"/>
        /// </summary>
        public static Matrix Multiply(Matrix first, Matrix second) => new(
            first.A * second.A + first.B * second.C,
            first.A * second.B + first.B * second.D,
            first.C * second.A + first.D * second.C,
            first.C * second.B + first.D * second.D,
            first.E * second.A + first.F * second.C + second.E,
            first.E * second.B + first.F * second.D + second.F);

        public Matrix? Inverse()
        {
            double det = A * D - B * C;
            // a near-zero determinant means the placement squashes the picture to a line or a
            // point, so there is no inverse
            if (Math.Abs(det) < 1e-12)
            {
                return null;
            }

            return new Matrix(D / det, -B / det, -C / det, A / det,
                (C * F - D * E) / det,
                (B * E - A * F) / det);
        }

        public (double X, double Y) Apply(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

        /// <summary>
        /// the invariant culture keeps the decimal separator a dot, which the content stream syntax
        /// needs whatever the system locale
        /// </summary>
        public string ToOperands() => string.Create(CultureInfo.InvariantCulture,
            $"{A:0.######} {B:0.######} {C:0.######} {D:0.######} {E:0.####} {F:0.####}");
    }
}
