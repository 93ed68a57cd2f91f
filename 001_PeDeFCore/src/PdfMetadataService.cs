using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PeDeF.Core;

/// <summary>
/// Reads and writes a PDF's document-information dictionary, and reads the document details
/// used by the metadata dialog's read-only "Details" tab.
/// </summary>
/// <remarks>
/// Pure <c>PdfSharp</c> — no MuPDF.
/// </remarks>
public sealed class PdfMetadataService
{
    /// <summary>
    /// Reads the title and author, and the page count, of the named file.
    /// </summary>
    /// <param name="path">The file to open.</param>
    /// <param name="password">The password used to decrypt the file when required; otherwise <see langword="null"/>.</param>
    /// <returns>The document information.</returns>
    public PdfInfo Read(string path, string? password = null)
    {
        using PdfDocument doc = password is null
            ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
            : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
        return ToInfo(doc);
    }

    /// <summary>
    /// Reads the title and author, and the page count, of the named PDF content from memory.
    /// The content is already decrypted by then, so no password is taken.
    /// </summary>
    /// <param name="bytes">The PDF file's content.</param>
    /// <returns>The document information.</returns>
    public PdfInfo Read(byte[] bytes)
    {
        using PdfDocument doc = Open(bytes, PdfDocumentOpenMode.Import);
        return ToInfo(doc);
    }

    /// <summary>
    /// Reads the extended document details shown on the metadata dialog's "Details" tab: the
    /// editable descriptive fields plus PDF-level facts — producer, page count, dates, PDF
    /// version, fonts, and the first page's size.
    /// </summary>
    /// <param name="bytes">The PDF file's content, already decrypted.</param>
    /// <returns>The document details.</returns>
    public PdfDetails ReadDetails(byte[] bytes)
    {
        using PdfDocument doc = Open(bytes, PdfDocumentOpenMode.Import);
        PdfDocumentInformation info = doc.Info;
        (double width, double height) = doc.PageCount <= 0
            ? (0d, 0d)
            : (doc.Pages[0].Width.Point, doc.Pages[0].Height.Point);
        return new PdfDetails(
            new PdfDescription(info.Title ?? string.Empty, info.Author ?? string.Empty,
                info.Subject ?? string.Empty, info.Keywords ?? string.Empty),
            doc.PageCount,
            info.Creator ?? string.Empty,
            info.Producer ?? string.Empty,
            DateOf(info, "/CreationDate"),
            DateOf(info, "/ModDate"),
            $"{doc.Version / 10}.{doc.Version % 10}",
            FontsOf(doc),
            width,
            height);
    }

    /// <summary>
    /// Replaces the title, author, subject and keywords of the named PDF and writes it back.
    /// </summary>
    /// <param name="bytes">The PDF file's content.</param>
    /// <param name="description">The descriptive metadata to set.</param>
    /// <returns>The rewritten PDF.</returns>
    public byte[] Write(byte[] bytes, PdfDescription description)
    {
        ArgumentNullException.ThrowIfNull(description);
        using PdfDocument doc = Open(bytes, PdfDocumentOpenMode.Modify);
        // Trimming here means stray whitespace from the dialog is never stored in the file.
        doc.Info.Title = description.Title.Trim();
        doc.Info.Author = description.Author.Trim();
        doc.Info.Subject = description.Subject.Trim();
        doc.Info.Keywords = description.Keywords.Trim();
        using MemoryStream stream = new();
        // The stream is left open so ToArray can read it after saving.
        doc.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    private static PdfInfo ToInfo(PdfDocument doc) => new(
        doc.PageCount,
        doc.Info.Title ?? string.Empty,
        doc.Info.Author ?? string.Empty);

    // PDF dates arrive as "D:yyyyMMddHHmmss…" — PdfSharp parses that form.
    private static DateTime? DateOf(PdfDocumentInformation info, string key)
    {
        // A missing key would also come back as MinValue; returning early keeps the absent case
        // off the parse path.
        if (!info.Elements.ContainsKey(key))
        {
            return null;
        }

        try
        {
            DateTime value = info.Elements.GetDateTime(key, DateTime.MinValue);
            // GetDateTime returns the MinValue default when the entry cannot be read as a date, so
            // a present but empty or unreadable entry is shown as absent.
            return value == DateTime.MinValue ? null : value;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or ArgumentException)
        {
            return null;
        }
    }

    private static IReadOnlyList<string> FontsOf(PdfDocument doc)
    {
        // The sorted set drops fonts that several pages share, and names differing only in case
        // are counted once, so the list comes out in order without duplicates.
        SortedSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (PdfSharp.Pdf.PdfPage page in doc.Pages)
        {
            // Resources and Font entries may be inline dictionaries or indirect references; a page
            // lacking either contributes no fonts rather than failing.
            if (Deref(page.Elements["/Resources"]) is not { } resources)
            {
                continue;
            }

            if (Deref(resources.Elements["/Font"]) is not { } fonts)
            {
                continue;
            }

            foreach (PdfSharp.Pdf.PdfItem font in fonts.Elements.Values)
            {
                string name = Deref(font)?.Elements.GetName("/BaseFont").TrimStart('/') ?? string.Empty;
                // Subset fonts are named `XXXXXX+Helvetica`; keep only the base name.
                if (name.IndexOf('+') == 6)
                {
                    name = name[7..];
                }

                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
        }

        return names.ToList();
    }

    /// <summary>
    /// Resolves one level of indirection only; anything that is not a dictionary yields null.
    /// </summary>
    private static PdfSharp.Pdf.PdfDictionary? Deref(PdfSharp.Pdf.PdfItem? item) =>
        item is PdfSharp.Pdf.Advanced.PdfReference reference
            ? reference.Value as PdfSharp.Pdf.PdfDictionary
            : item as PdfSharp.Pdf.PdfDictionary;

    /// <summary>
    /// The stream is read-only, so opening never changes the caller's array.
    /// </summary>
    private static PdfDocument Open(byte[] bytes, PdfDocumentOpenMode mode) =>
        PdfReader.Open(new MemoryStream(bytes, writable: false), mode);
}
