using System.Reflection;
using PdfSharp.Fonts;

namespace PeDeF.Core;

/// <summary>
/// Eingebettete Schriften für PDFsharp – unabhängig von den installierten System-Schriften.
/// Liberation Sans – metrikkompatibel zu Arial/Helvetica.
/// </summary>
public sealed class EmbeddedFontResolver : IFontResolver
{
    public const string FaceName = "LiberationSans";
    private const string SerifFace = "LiberationSerif";
    private const string MonoFace = "LiberationMono";

    /// <summary>Schnitte für das Editor-Menü – Liberation Sans/Serif/Mono, metrikkompatibel zu Arial/Times/Courier.</summary>
    public static IReadOnlyList<string> Families { get; } = ["Sans", "Serif", "Mono"];

    /// <summary>Der Schnittname für einen Menüeintrag.</summary>
    public static string Face(string family) => family switch
    {
        "Serif" => SerifFace,
        "Mono" => MonoFace,
        _ => FaceName,
    };

    /// <summary>
    /// Loaded once on first use; a missing or duplicated resource makes Single throw, which fails
    /// the type initializer.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Fonts = new()
    {
        [FaceName] = LoadFont("LiberationSans-Regular.ttf"),
        [SerifFace] = LoadFont("LiberationSerif-Regular.ttf"),
        [MonoFace] = LoadFont("LiberationMono-Regular.ttf"),
    };

    /// <summary>
    /// Unknown face names fall back to Sans, so PDFsharp always receives font bytes.
    /// </summary>
    public byte[] GetFont(string faceName) => Fonts.GetValueOrDefault(faceName) ?? Fonts[FaceName];

    /// <summary>Nimmt jede Familie an: unbekannte fallen auf Liberation Sans zurück, Fett und Kursiv werden nicht unterschieden.</summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(Fonts.ContainsKey(familyName) ? familyName : FaceName);

    private static byte[] LoadFont(string file)
    {
        var assembly = typeof(EmbeddedFontResolver).Assembly;
        // A suffix match ignores the resource namespace prefix; exactly one resource may end with
        // the file name.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(file, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(Loc.T("Eingebettete Schrift nicht gefunden."));
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
