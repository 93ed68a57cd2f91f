using SkiaSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// PDF-Größe reduzieren. <c>Lossless</c> packt nur die Inhaltsströme neu
/// (identisches Bild, nur kleiner). Die übrigen Stufen skalieren zusätzlich
/// die JPEG-Bilder der Datei herunter, <c>Strong</c> am stärksten.
///
/// Alle Stufen nutzen PDFsharps <c>PdfReader.Open</c> → <c>Save</c>. Das
/// Dokument wird also neu geschrieben und nicht byteweise umgebaut.
/// </summary>
public static class PdfCompressionService
{
    /// <summary>Dekompressionsbomben-Schutz: Bilder mit mehr Pixeln
    /// (60 Mio.) bleiben unangetastet.</summary>
    private const long MaxPixels = 60000000L;

    /// <summary>Liefert ein neu geschriebenes, komprimiertes PDF. Fehler
    /// einzelner Bilder sind nicht fatal. Im schlimmsten Fall kommt das
    /// normal neu geschriebene Dokument zurück.</summary>
    public static byte[] Compress(byte[] pdf, CompressionLevel level)
    {
        // A null input throws here, before any stream or document is created.
        ArgumentNullException.ThrowIfNull(pdf);
        // The stream is a read-only view over the caller's array, so the input bytes are not
        // modified. Modify mode is needed so that image dictionaries and streams can be rewritten
        // before saving.
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        // Die Stufe steuert die Aggressivität (Strong: kleiner + schlechter).
        if (level != CompressionLevel.Lossless) // Lossless: kein Bild-Umbau
        {
            // Strong limits the longest edge to 1100 px at JPEG quality 50. Every other
            // non-lossless level uses 1700 px at quality 72.
            int maxEdge; int quality;
            switch (level)
            {
                case CompressionLevel.Strong: maxEdge = 1100; quality = 50; break;
                default: maxEdge = 1700; quality = 72; break;
            }
            // Walking every object in the file reaches images that are referenced from pages,
            // forms or nested resources alike.
            foreach (PdfObject obj in doc.Internals.GetAllObjects())
            {
                if (obj is PdfDictionary dict && dict.Elements.GetName("/Subtype") == "/Image")
                {
                    Shrink(dict, maxEdge, quality);
                }
            }
        }
        // These options are set for every level, including Lossless. Even a file with no image
        // changes gets its content streams re-deflated at best compression.
        doc.Options.CompressContentStreams = true;
        doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        using var output = new MemoryStream();
        // Passing false leaves the stream open. ToArray below would also work on a closed
        // MemoryStream.
        doc.Save(output, false);
        return output.ToArray();
    }

    /// <summary>Skaliert ein einzelnes JPEG-Bild-XObject. Jeder Fehler lässt
    /// das Bild unangetastet, etwa nicht unterstützte Farbräume wie CMYK,
    /// ein nicht decodierbares JPEG oder Besonderheiten der Filter.</summary>
    private static void Shrink(PdfDictionary image, int maxEdge, int quality)
    {
        // Only streams whose single filter is DCTDecode qualify. Their raw bytes are then a
        // complete JPEG that SkiaSharp can decode directly.
        if (image.Stream is not { } data || !IsPlainJpeg(image))
        {
            return;
        }
        // Gray maps to Gray8 and RGB to Rgb888x. Any other colour space is left untouched, because
        // the re-encoded JPEG could not represent it.
        bool gray = image.Elements.GetName("/ColorSpace") == "/DeviceGray";
        if (!gray && image.Elements.GetName("/ColorSpace") != "/DeviceRGB")
        {
            return;
        }
        try
        {
            // Only the header is probed for dimensions, so an oversized image is rejected before a
            // full decode allocates its pixels.
            using (var probeStream = new MemoryStream(data.Value, false))
            using (var probe = SKCodec.Create(probeStream))
            {
                // The cast to long keeps width * height from overflowing int. For example, 10000 x
                // 10000 = 100 million pixels exceeds the 60 million limit.
                if (probe is null || (long)probe.Info.Width * probe.Info.Height > MaxPixels)
                {
                    return; // Bombe/defekt
                }
            }
            using var bitmap = SKBitmap.Decode(data.Value);
            if (bitmap is null || bitmap.Width < 2 || bitmap.Height < 2)
            {
                return;
            }
            // The scale is capped at 1, so small images are only re-encoded, never enlarged.
            // Example: 3400 x 2000 at maxEdge 1700 gives 0.5, which yields 1700 x 1000.
            double scale = Math.Min(1.0, maxEdge / (double)Math.Max(bitmap.Width, bitmap.Height));
            var target = new SKImageInfo(
                Math.Max(1, (int)(bitmap.Width * scale)),
                Math.Max(1, (int)(bitmap.Height * scale)),
                gray ? SKColorType.Gray8 : SKColorType.Rgb888x,
                SKAlphaType.Opaque);
            using var resized = bitmap.Resize(target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            if (resized is null)
            {
                return;
            }
            using var encoded = resized.Encode(SKEncodedImageFormat.Jpeg, quality);
            byte[] bytes = encoded.ToArray();
            // The new data replaces the old only if it is strictly smaller, so no single image can
            // grow the file.
            if (bytes.Length >= data.Value.Length)
            {
                return; // keine Ersparnis → unangetastet
            }
            data.Value = bytes;
            // The dictionary must describe the new stream: the size has changed, the encoder
            // writes 8 bits per component, and the old DecodeParms belonged to the previous
            // encoding.
            image.Elements.SetInteger("/Width", resized.Width);
            image.Elements.SetInteger("/Height", resized.Height);
            image.Elements.SetInteger("/BitsPerComponent", 8);
            image.Elements.SetInteger("/Length", bytes.Length);
            image.Elements.Remove("/DecodeParms");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // bewusst: ein einzelnes kaputtes Bild darf den Lauf nicht killen
        }
    }

    /// <summary>Nur reine <c>/DCTDecode</c>-Bilder (kein kombinierter Filter).</summary>
    private static bool IsPlainJpeg(PdfDictionary image) =>
        image.Elements["/Filter"] switch
        {
            PdfName name => name.Value == "/DCTDecode",
            PdfArray { Elements.Count: 1 } array => array.Elements[0] is PdfName n && n.Value == "/DCTDecode",
            _ => false,
        };
}

/// <summary>Die drei Stufen der Komprimierung.</summary>
public enum CompressionLevel { Lossless, Normal, Strong }
