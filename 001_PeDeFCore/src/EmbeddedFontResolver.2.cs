using System.Reflection;
using PdfSharp.Fonts;

namespace PeDeF.Core;

/// <summary>
///     同梱フォントの解決。
///     Liberation 系のサンス・セリフ・等幅を埋め込みリソースから読み込み、
///     知らない書体名はサンスに当てる。</summary>
internal sealed class EmbeddedFontResolver : IFontResolver
{
    public const string FaceName = "LiberationSans";

    private const string SerifFace = "LiberationSerif";
    private const string MonoFace = "LiberationMono";

    /// <summary>選べる書体の族。</summary>
    public static IReadOnlyList<string> Families { get; } = ["Sans", "Serif", "Mono"];

    /// <summary>
    /// Any family other than Serif or Mono, including null, maps to sans.
    /// </summary>
    public static string Face(string family) => family switch
    {
        "Serif" => SerifFace,
        "Mono" => MonoFace,
        _ => FaceName,
    };

    /// <summary>
    /// All three fonts are read once, when the type is first used, and kept for the process
    /// lifetime.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Fonts = new()
    {
        [FaceName] = LoadFont("LiberationSans-Regular.ttf"),
        [SerifFace] = LoadFont("LiberationSerif-Regular.ttf"),
        [MonoFace] = LoadFont("LiberationMono-Regular.ttf"),
    };

    private static byte[] LoadFont(string file)
    {
        var assembly = typeof(EmbeddedFontResolver).Assembly;
        // Single throws if zero or several resources end with this name, so a missing or
        // duplicated font fails at type initialisation.
        var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(file, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException(Loc.T("Eingebettete Schrift nicht gefunden."));
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Unknown face names fall back to the sans font instead of failing PDF output.
    /// </summary>
    public byte[] GetFont(string faceName) => Fonts.GetValueOrDefault(faceName) ?? Fonts[FaceName];

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(Fonts.ContainsKey(familyName) ? familyName : FaceName);
}
