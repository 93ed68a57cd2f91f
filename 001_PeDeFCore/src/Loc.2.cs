using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace PeDeF.Core;

/// <summary>
///     UI 文字列の翻訳。
///     原文はドイツ語で、英語のときだけ同梱のカタログから訳を引く。訳の無い文字列は原文のまま表示する。
/// </summary>
public static class Loc
{
    private static readonly Lazy<IReadOnlyDictionary<string, string>> English = new(LoadEnglish);

    /// <summary>
    /// Stays German until Use is called.
    /// </summary>
    public static string Language { get; private set; } = "de";

    /// <summary>
    ///     アプリの言語を設定から決める。設定が無ければ OS の表示言語がドイツ語のときだけドイツ語、それ以外は英語。
    /// </summary>
    public static void Use(string? setting) => Language = setting?.ToLowerInvariant() switch
    {
        "de" => "de",
        "en" => "en",
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en",
    };

    public static string T(string text) => Translate(text, Language);

    public static string F(FormattableString text) => Format(text, Language);

    /// <summary>
    /// The German source text is the lookup key, so changing a German string loses its English
    /// translation until the catalog is updated.
    /// </summary>
    public static string Translate(string text, string language)
        => language == "en" && English.Value.TryGetValue(text, out var en) ? en : text;

    public static string Format(FormattableString text, string language)
        => string.Format(CultureInfo.CurrentCulture, Translate(text.Format, language), text.GetArguments());

    private static IReadOnlyDictionary<string, string> LoadEnglish()
    {
        var assembly = typeof(Loc).Assembly;
        // A missing catalog yields an empty dictionary, so English mode then shows the German
        // text.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("StringsEnglish.json", StringComparison.Ordinal));
        using var stream = name is null ? null : assembly.GetManifestResourceStream(name);
        return stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
