using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PeDeF.Core;

/// <summary>
/// Übersetzung: deutsche Originaltexte als Schlüssel (so bleibt eine fehlende
/// Übersetzung im Quelltext sichtbar statt leise falsch), englische Texte aus
/// der eingebetteten Ressource <c>StringsEnglish.json</c>. Plurale und Formatierung laufen über
/// C#-Format-Strings.
/// </summary>
public static class Loc
{
    /// <summary>Aktuelle Sprache ("de"/"en"), eingestellt über <see cref="Use"/>.</summary>
    public static string Language { get; private set; } = "de";

    /// <summary>
    /// Lazy loads the table on the first English lookup only, once, even under concurrent calls.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> English = new(LoadEnglish);

    /// <param name="setting">"de", "en" oder "" für die System-Kultur.</param>
    public static void Use(string? setting)
        => Language = (setting?.ToLowerInvariant()) switch
        {
            "de" => "de",
            "en" => "en",
            _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en",
        };

    /// <summary>Übersetzt einen deutschen Schlüsseltext in die aktuelle Sprache und schreibt ihn auf macOS in den dortigen Tastaturstil um (Strg → ⌘ ...).</summary>
    public static string T(string text)
    {
        var translated = Translate(text, Language);
        return OperatingSystem.IsMacOS() ? MacShortcuts(translated) : translated;
    }

    /// <summary>
    /// The lookbehind rejects modifiers inside a word, and the lookahead requires a key after the
    /// last plus: "Strg+Umschalt+S" becomes "⇧+⌘+S".
    /// </summary>
    private static readonly Regex ShortcutModifiers = new(
        @"(?<![\p{L}\p{N}])(?:(?:Strg|Ctrl|Umschalt|Shift|Alt)\+)+(?=\S)",
        RegexOptions.CultureInvariant);

    /// <summary>Ersetzt Modifikatorfolgen wie „Strg+Umschalt+“ durch die macOS-Symbole – nur dort, wo sie nicht mitten im Wort beginnen und ihnen eine Taste folgt.</summary>
    public static string MacShortcuts(string text)
        => ShortcutModifiers.Replace(text, match =>
        {
            var value = match.Value;
            List<string> parts = new(3);
            // Symbols always come out as Shift, Option, Command, whatever the input order.
            if (value.Contains("Umschalt+") || value.Contains("Shift+")) parts.Add("⇧");
            if (value.Contains("Alt+")) parts.Add("⌥");
            if (value.Contains("Strg+") || value.Contains("Ctrl+")) parts.Add("⌘");
            return string.Join('+', parts) + "+";
        });

    /// <summary>Wie <see cref="T"/>, aber für interpolierte Texte: das Format wird übersetzt, die Argumente werden mit der aktuellen Kultur eingesetzt.</summary>
    public static string F(FormattableString text) => Format(text, Language);

    public static string Translate(string text, string language)
        => language == "en" && English.Value.TryGetValue(text, out var translated) ? translated : text;

    public static string Format(FormattableString text, string language)
        => string.Format(CultureInfo.CurrentCulture, Translate(text.Format, language), text.GetArguments());

    private static IReadOnlyDictionary<string, string> LoadEnglish()
    {
        var assembly = typeof(Loc).Assembly;
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("StringsEnglish.json", StringComparison.Ordinal));
        using var stream = resource is null ? null : assembly.GetManifestResourceStream(resource);
        // A missing resource or a null JSON result yields an empty table, so English falls back to
        // German everywhere.
        return stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
