/*
 * Turns UI text keys into display strings for the current language through two separate paths.
 * FormattedKey holds a key and an optional format pattern, and its subclass T passes the resulting
 * Value to Loc.T; the static T.Get does the same for a bare key. Strings keeps a process-wide
 * language code and a two-level table, built once by Load, that maps a language code to a key and
 * the key to its text. Its Get tries the current language, then English, then returns the key.
 * StringsExtension is the markup-side wrapper over Strings.Get: it reads the table once when
 * constructed and again on every ProvideValue call.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PeDeF.Localization;

// =========================
// Extended markup extension
// =========================
public sealed class T(string text = null) : FormattedKey(key : text)
{
    /// <summary>
    /// Resolves the key through Loc.T at call time, so the result follows the language
    /// current at that moment. When Format is set, the formatted text is used as the lookup key
    /// instead of the raw key.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider)
    {
        // Value already folds in any Format pattern, so with Format "{0}…" and key "Save" the
        // lookup key becomes "Save…", not "Save". The serviceProvider argument is never read here,
        // so passing null works.
        return PeDeF.Core.Loc.T(Value);
    }

    /// <summary>The text of a German key in the current language, for code.</summary>
    public static string Get(string key) => PeDeF.Core.Loc.T(key);
}

// =========================
// Core extension with .Format
// =========================
public class FormattedKey
{
    /// <summary>
    /// The raw key as given to the constructor; it may be null, since T defaults its text parameter
    /// to null.
    /// </summary>
    private readonly string _text;
    /// <summary>
    /// Optional composite format pattern; null means Value returns the key unchanged. It can only
    /// be set, never read back, and is consulted only inside Value.
    /// </summary>
    private string _format;

    public FormattedKey(string key)
    {
        _text = key;
    }

    /// <summary>
    /// Write-only: assigning it changes what later reads of Value return, but there is no getter to
    /// inspect the pattern.
    /// </summary>
    public string Format
    {
        set => _format = value;
    }

    public string Value
    {
        get
        {
            // With no pattern set, the key passes through as is, including a null key.
            if (_format == null)
                return _text;

            // The key is the single format argument, so the pattern may use only {0}; a pattern
            // with {1} or a higher index throws FormatException, and literal braces must be
            // doubled. Example: pattern "[{0}]" with key "Open" yields "[Open]". Value is
            // recomputed on every read, so setting Format later changes later reads.
            return string.Format(_format, _text);
        }
    }
}

// =========================
// Markup support
// =========================
public sealed class StringsExtension : Avalonia.Markup.Xaml.MarkupExtension
{
    /// <summary>
    /// Kept so ProvideValue can look the key up again instead of reusing the text captured in the
    /// constructor.
    /// </summary>
    private readonly string _key;

    /// <summary>
    /// The text parameter defaults to null so the extension can be built without an argument; in
    /// that case both Value and ProvideValue yield null.
    /// </summary>
    public StringsExtension(string text = null)
        : base()
    {
        _key = text;
        // Captured once with whatever Strings.Language is at construction; a later language change
        // does not update Value, whereas ProvideValue does pick it up. A null or empty key comes
        // back as that same null or empty value.
        Value = Strings.Get(text);
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Reads the table afresh on each call, so the result reflects the language current when
        // the markup is evaluated; the service provider is not used.
        return Strings.Get(_key);
    }

    public new string Value
    {
        get;
    }
}

// =========================
// Public API
// =========================

/// <summary>
/// EN: Provides localized strings. / DE: Stellt lokalisierte Texte bereit.
/// </summary>
public static class Strings
{
    /// <summary>
    /// Process-wide language code shared by every Get call; "en" until changed. Only "en" and "de"
    /// have tables, and any other code resolves through the English fallback.
    /// </summary>
    private static string _lang = "en";
    /// <summary>
    /// Built once during static initialization; the outer key is the language code and the inner
    /// key is the source text. Get only reads it, so changes to the set of texts belong in Load.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Translations = Load();

    public static string Language
    {
        get => _lang;
        // No validation or normalization: codes are compared case-sensitively, so "DE" finds no
        // table and resolves through the English fallback, and the two-argument Get returns
        // English for it.
        set => _lang = value;
    }

    public static string Get(string key)
    {
        // Null and empty keys are returned as they are before any lookup, which also keeps
        // TryGetValue from receiving a null key, which would throw ArgumentNullException.
        if (string.IsNullOrEmpty(key)) return key;

        // 1. Exakte Sprache
        if (Translations.TryGetValue(_lang, out var dict))
        {
            // Example with Language "de": key "Open" returns "Öffnen" here. Key matching is exact
            // and case-sensitive, so "open" misses and moves on to the fallbacks.
            if (dict.TryGetValue(key, out var val))
                return val;
        }

        // 2. Fallback Englisch
        if (Translations.TryGetValue("en", out var en))
        {
            // Reached when the current language has no table or lacks the key; with Language "fr",
            // "CoTn" resolves to "Continuous" here. A key missing from both tables, such as
            // "Bilder → PDF", falls through and comes back unchanged.
            if (en.TryGetValue(key, out var val))
                return val;
        }

        // 3. Fallback Key selbst
        return key;
    }

    /// <summary>
    /// Bypasses the table entirely: the caller supplies both texts, and the current language only
    /// picks one of them.
    /// </summary>
    public static string Get(string en, string de)
    {
        // Only the exact code "de" selects the German text; "en", any other code and null all give
        // the English text.
        return _lang == "de" ? de : en;
    }

    /// <summary>
    /// Creates a fresh table on each call and is called once, from the field initializer above. The
    /// indexer-style initializers mean a repeated key within one language silently overwrites the
    /// earlier entry instead of throwing.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        // English entries mostly map a text to itself so the key resolves explicitly, while "CoTn"
        // is a short key mapped to readable text. Placeholders such as {0}, {1} and {2} keep their
        // numbers in both languages, so a translated pattern takes the same format arguments, e.g.
        // "{0} ({1} of {2})" becomes "{0} ({1} von {2})" in German.
        return new()
        {
            ["en"] = new()
            {
                // Window / General
                ["PeDeF"] = "PeDeF",
                ["The PeDeF desktop front end is not available on this platform."] = "The PeDeF desktop front end is not available on this platform.",

                // Toolbar
                ["Open"] = "Open",
                ["CoTn"] = "Continuous",
                ["←"] = "←",
                ["→"] = "→",
                ["↑"] = "↑",
                ["↓"] = "↓",
                ["Z\u2212"] = "Z\u2212",
                ["Z+"] = "Z+",
                ["Fit"] = "Fit",
                ["Extract"] = "Extract",
                ["Forms"] = "Forms",
                ["Find"] = "Find",
                ["Search"] = "Search",
                ["Convert"] = "Convert",
                ["Image"] = "Image",
                ["Language"] = "Language",
                ["Theme"] = "Theme",

                // Thumbnail strip
                ["Page 1"] = "Page 1",
                ["{0} ({1} of {2})"] = "{0} ({1} of {2})",

                // File dialogs
                ["Choose PDF"] = "Choose PDF",
                ["PDF"] = "PDF",
                ["All files"] = "All files",
                ["Save PDF As"] = "Save PDF As",
                ["Phases allocation (PDF)"] = "Phases allocation (PDF)",
                ["Extract table (CSV)"] = "Extract table (CSV)",
                ["Choose image"] = "Choose image",
                ["Select Functional Plan (3 columns, optional headers)"] = "Select Functional Plan (3 columns, optional headers)",
                ["Select GPA Guidance Excel (any number of sheets) - optional"] = "Select GPA Guidance Excel (any number of sheets) - optional",
                ["Select Priorisierungsmatrix (.xlsx)"] = "Select Priorisierungsmatrix (.xlsx)",
                ["Start"] = "Start",

                // Tools header
                ["Tools"] = "Tools",

                // TOC
                ["Table of contents"] = "Table of contents",
                ["No TOC."] = "No TOC.",

                // Search UI
                ["Highlight color"] = "Highlight color",
                ["Marked {0} instance(s) of {1}"] = "Marked {0} instance(s) of {1}",
                ["Search cleared"] = "Search cleared",

                // Image panel
                ["Fine"] = "Fine",
                ["Conservative"] = "Conservative",
                ["Very conservative"] = "Very conservative",

                // Forms panel
                ["No form fields."] = "No form fields.",
                ["Fill form + save"] = "Fill form + save",
                ["Saved with {0} values"] = "Saved with {0} values",

                // Extract buttons
                ["Text"] = "Text",
                ["Layout"] = "Layout",
                ["Save"] = "Save",
                ["Table"] = "Table",
                ["Draw"] = "Draw",

                //Phase Window
                ["Phases allocation"] = "Phases allocation",
                ["Columns:"] = "Columns:",
                ["Height (%):"] = "Height (%):",
                ["Gap (%):"] = "Gap (%):",
                ["Col headers:"] = "Col headers:",
                ["Row headers:"] = "Row headers:",
                ["Lines per phase:"] = "Lines per phase:",
                ["Page height (pt):"] = "Page height (pt):",
                ["Page width (pt):"] = "Page width (pt):",
                ["Line width (pt):"] = "Line width (pt):",
                ["Action column"] = "Action column",
                ["Completed"] = "Completed",
                ["Max"] = "Max",
                ["Scales"] = "Scales",
                ["Title:"] = "Title:",
            },

            ["de"] = new()
            {
                // ============================================================
                // Fenster / Allgemein
                // ============================================================
                ["PeDeF"] = "PeDeF",
                ["The PeDeF desktop front end is not available on this platform."] = "Die PeDeF-Desktop-Oberfläche ist auf dieser Plattform nicht verfügbar.",

                // ============================================================
                // Symbolleiste
                // ============================================================
                ["Open"] = "Öffnen",
                ["CoTn"] = "Fortlaufend",
                ["←"] = "←",
                ["→"] = "→",
                ["↑"] = "↑",
                ["↓"] = "↓",
                ["Z\u2212"] = "Z\u2212",
                ["Z+"] = "Z+",
                ["Fit"] = "Anpassen",
                ["Extract"] = "Extrahieren",
                ["Forms"] = "Formulare",
                ["Find"] = "Suchen",
                ["Search"] = "Suche",
                ["Convert"] = "Konvertieren",
                ["Image"] = "Bild",
                ["Language"] = "Sprache",
                ["Theme"] = "Design",

                // ============================================================
                // Miniaturansichten
                // ============================================================
                ["Page 1"] = "Seite 1",
                ["{0} ({1} of {2})"] = "{0} ({1} von {2})",

                // ============================================================
                // Datei-Dialoge
                // ============================================================
                ["Choose PDF"] = "PDF auswählen",
                ["PDF"] = "PDF",
                ["All files"] = "Alle Dateien",
                ["Save PDF As"] = "PDF speichern unter",
                ["Phases allocation (PDF)"] = "Phasenzuordnung (PDF)",
                ["Extract table (CSV)"] = "Tabelle extrahieren (CSV)",
                ["Choose image"] = "Bild auswählen",
                ["Select Functional Plan (3 columns, optional headers)"] = "Funktionsplan auswählen (3 Spalten, optionale Kopfzeilen)",
                ["Select GPA Guidance Excel (any number of sheets) - optional"] = "GPA-Leitfaden Excel auswählen (beliebig viele Blätter) - optional",
                ["Select Priorisierungsmatrix (.xlsx)"] = "Priorisierungsmatrix auswählen (.xlsx)",
                ["Start"] = "Starten",

                // ============================================================
                // Panels
                // ============================================================
                ["Tools"] = "Werkzeuge",

                // ============================================================
                // Inhaltsverzeichnis
                // ============================================================
                ["Table of contents"] = "Inhaltsverzeichnis",
                ["No TOC."] = "Kein Inhaltsverzeichnis.",

                // ============================================================
                // Suche
                // ============================================================
                ["Highlight color"] = "Markierungsfarbe",
                ["Marked {0} instance(s) of {1}"] = "{0} Vorkommen von {1} markiert",
                ["Search cleared"] = "Suche zurückgesetzt",

                // ============================================================
                // Bild-Panel
                // ============================================================
                ["Fine"] = "Fein",
                ["Conservative"] = "Konservativ",
                ["Very conservative"] = "Sehr konservativ",

                // ============================================================
                // Formulare
                // ============================================================
                ["No form fields."] = "Keine Formularfelder.",
                ["Fill form + save"] = "Formular ausfüllen + speichern",
                ["Saved with {0} values"] = "Gespeichert mit {0} Werten",

                // ============================================================
                // Extraktion
                // ============================================================
                ["Text"] = "Text",
                ["Layout"] = "Layout",
                ["Save"] = "Speichern",
                ["Table"] = "Tabelle",
                ["Draw"] = "Zeichnen",

                ["Phases allocation"] = "Phasenzuordnung(PDF)",
                ["Columns:"] = "Säulen:",
                ["Height (%):"] = "Höhe (%):",
                ["Gap (%):"] = "Abstand (%):",
                ["Col headers:"] = "Spaltenüberschriften:",
                ["Row headers:"] = "Zeilenüberschriften:",
                ["Lines per phase:"] = "Linien pro Phase:",
                ["Page height (pt):"] = "Seitenhöhe (pt):",
                ["Page width (pt):"] = "Seitenbreite (pt):",
                ["Line width (pt):"] = "Linienbreite (pt):",
                ["Action column"] = "Aktionsspalte",
                ["Completed"] = "Erledigt",
                ["Max"] = "Max",
                ["Scales"] = "Maßstäbe",
                ["Title:"] = "Titel:",
            }
        };
    }
}
