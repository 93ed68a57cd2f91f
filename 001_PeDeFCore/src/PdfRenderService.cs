/*
 * Renders PDF pages to PNG byte arrays on a background thread through Task.Run. It can render all
 * pages from a file path or from bytes, or a single page by zero-based index. Each path uses the
 * same options helper, and every bitmap is disposed once it is encoded.
 */
using PDFtoImage;
using SkiaSharp;

namespace PeDeF.Core;

/// <summary>
/// Rendert PDF-Seiten zu PNG-Bytes (PDFtoImage auf SkiaSharp-Basis).
/// </summary>
public sealed class PdfRenderService
{
    /// <summary>
    /// Reads the whole file into memory first, and this variant always includes annotations.
    /// </summary>
    public Task<IReadOnlyList<byte[]>> RenderAsync(string path, string? password = null, int dpi = 150)
        => Task.Run(() => RenderBytes(File.ReadAllBytes(path), password, dpi, true));

    public Task<IReadOnlyList<byte[]>> RenderBytesAsync(byte[] pdfBytes, string? password = null,
        int dpi = 150, bool withAnnotations = true)
        => Task.Run(() => RenderBytes(pdfBytes, password, dpi, withAnnotations));

    public Task<byte[]> RenderPageBytesAsync(byte[] pdfBytes, int pageIndex,
        string? password = null, int dpi = 150, bool withAnnotations = true)
        => Task.Run(() =>
        {
            using var bmp = Conversion.ToImage(pdfBytes, pageIndex, password, Options(dpi, withAnnotations));
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 90);
            return data.ToArray();
        });

    /// <summary>
    /// Form fields are always drawn; only annotations can be switched off.
    /// </summary>
    private static RenderOptions Options(int dpi, bool withAnnotations) => new(
        Dpi: dpi, WithAnnotations: withAnnotations, WithFormFill: true);

    private static IReadOnlyList<byte[]> RenderBytes(byte[] pdfBytes, string? password, int dpi,
        bool withAnnotations)
    {
        var result = new List<byte[]>();
        // Each bitmap is encoded and disposed before the next one, so only the PNG bytes are kept
        // in the result list.
        foreach (var bmp in Conversion.ToImages(pdfBytes, password, Options(dpi, withAnnotations)))
        using (bmp)
        using (var data = bmp.Encode(SKEncodedImageFormat.Png, 90))
            result.Add(data.ToArray());
        return result;
    }
}
