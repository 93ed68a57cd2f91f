/*
 * Exercises the app-wide services: settings that persist across instances and fall back to
 * defaults on a malformed file, stores that create their config folder on first save, a failed
 * settings save shown in the status bar, the German-to-English string catalogue, licence key
 * checking, and the about and help windows. Several tests change process-wide state (the
 * XDG_CONFIG_HOME variable, AppState.Current) and put it back in a finally block so later tests
 * see the original values.
 */
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PeDeF.Core;
using PeDeF.Core.Licensing;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J54–J57: settings, English UI, licence, about and help.</summary>
public class AppJobTests
{
    [Fact]
    public void J54_SettingsSurviveARestartAndACorruptFileLoadsDefaults()
    {
        // A fresh GUID folder means no earlier run's settings.json can leak into the round trip.
        var path = Path.Combine(TestPdf.Home, Guid.NewGuid().ToString("N"), "settings.json");
        var service = new AppSettingsService(path);
        var settings = service.Load();
        settings.Theme = "Dark";
        settings.AutoSaveMinutes = 10;
        settings.AnnotationAuthor = "Erika";
        Assert.True(service.Save(settings));

        // A second service instance on the same path must read back what the first one wrote.
        var loaded = new AppSettingsService(path).Load();
        Assert.Equal(("Dark", 10, "Erika"), (loaded.Theme, loaded.AutoSaveMinutes, loaded.AnnotationAuthor));
        // Overwriting the file with malformed JSON makes Load fall back to defaults rather than
        // throw.
        File.WriteAllText(path, "{ kaputt");
        var fallback = new AppSettingsService(path).Load();
        // RememberRecent is false after the fallback, matching what a new AppSettings carries.
        Assert.False(fallback.RememberRecent);
        Assert.Equal(new AppSettings().Theme, fallback.Theme);
    }

    /// <summary>A fresh profile without its config folder: the stores make it instead of writing beside the program.</summary>
    [Fact]
    public void J54_StoresSaveUnderTheConfigFolderEvenBeforeItExists()
    {
        var config = Path.Combine(TestPdf.Home, Guid.NewGuid().ToString("N"), ".config");
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable is process-wide, so the Default() stores resolve their folder from it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            Assert.True(AppSettingsService.Default().Save(new AppSettings()));
            RecentFilesService.Default().Add(TestPdf.Save(TestPdf.Make([])));
            StampStore.Default().AddText(new TextStamp("GEPRÜFT", "#C00000"));

            // The stores create the missing folder chain config/PeDeF on their first write.
            Assert.True(File.Exists(Path.Combine(config, "PeDeF", "settings.json")));
            Assert.True(File.Exists(Path.Combine(config, "PeDeF", "recent.json")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(config, "PeDeF", "stamps")));
        }
        finally
        {
            // Restored even when an assertion fails, so later tests resolve the real config
            // folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
        }
    }

    [AvaloniaFact]
    public void J54_AnUnwritableProfileIsReportedInTheStatusBar()
    {
        var window = new MainWindow();
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        // The window saves under TestPdf.Home/.config/PeDeF, so that is where the blocker is
        // placed.
        var settingsDir = Path.Combine(TestPdf.Home, ".config", "PeDeF");
        Directory.CreateDirectory(settingsDir);
        var blocker = Path.Combine(settingsDir, "settings.json.tmp");
        // A directory sitting at the settings.json.tmp path makes writing that file fail, which
        // the status bar must report.
        Directory.CreateDirectory(blocker);
        try
        {
            // Toggling a setting is what triggers the save.
            AppState.Current.RememberRecent = !AppState.Current.RememberRecent;
            Assert.Equal("Einstellungen konnten nicht dauerhaft gespeichert werden.", vm.StatusMessage);
        }
        finally
        {
            Directory.Delete(blocker);
            // Toggled back so AppState.Current keeps its original value for other tests; the
            // blocker is deleted first so this save can succeed.
            AppState.Current.RememberRecent = !AppState.Current.RememberRecent;
            window.Close();
        }
    }

    [Fact]
    public void J55_EnglishComesFromTheCatalogAndUnknownKeysPassThrough()
    {
        // German is the UI language the tests run under.
        Assert.Equal("de", Loc.Language);
        Assert.Equal("Save", Loc.Translate("Speichern", "en"));
        Assert.Equal("Speichern", Loc.Translate("Speichern", "de"));
        int page = 3, pages = 5;
        // Format takes the interpolated string's template, so "Seite {0} von {1}" is looked up and
        // the English template receives 3 and 5.
        Assert.Equal("Page 3 of 5", Loc.Format($"Seite {page} von {pages}", "en"));
        // A key missing from the catalogue comes back unchanged rather than empty or throwing.
        Assert.Equal("Gibt es nicht", Loc.Translate("Gibt es nicht", "en"));
    }

    /// <summary>Every German key the code hands to Loc has an English entry, so a new string without one fails.</summary>
    [Fact]
    public void J55_EveryKeyTheCodeUsesHasAnEnglishEntry()
    {
        // Walks up from the test binaries until the folder holding PeDeF.sln is found.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PeDeF.sln"))) root = Path.GetDirectoryName(root)!;
        var missing = new List<string>();
        // Only .cs and .axaml files under src are scanned; generated files under obj are skipped.
        foreach (var file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".cs") || f.EndsWith(".axaml")) && f.Contains("src") && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(file);
            // First pattern: calls such as Loc.T, Translate or TabMenuEintrag whose first argument
            // is a plain string literal; Regex.Unescape turns escapes like \n into the characters
            // the catalogue stores.
            var keys = Regex.Matches(text, @"\b(?:Loc\.T|T\.Get|new T|T|Translate|Uebersetzt|TabMenuEintrag)\(\s*""((?:[^""\\]|\\.)+)""")
                .Select(m => Regex.Unescape(m.Groups[1].Value))
                // {l:T 'Schlüssel'}, {loc:T Schlüssel}, {lang:T …} and {l:Localize …}, quoted or not.
                .Concat(Regex.Matches(text, @"\{(?:l|loc|lang):(?:T|Localize)\s+(?:'([^']+)'|([^'}][^}]*?))\s*\}").Select(m => m.Groups[1].Value + m.Groups[2].Value))
                .Concat(Regex.Matches(text, @"\b(?:Loc\.)?F\(\s*\$""((?:[^""\\{]|\\.|\{[^""{}]*\})+)""\)").Select(m => Format(m.Groups[1].Value)));
            // A key counts as missing when English translation returns it unchanged, unless it
            // holds no letters or is one of the listed words that read the same in both languages.
            missing.AddRange(keys.Where(k => Loc.Translate(k, "en") == k && !Regex.IsMatch(k, @"^[^\p{L}]*$|^(Text|Name|Normal|Sepia|Marker|Ellipse|Hand|Design|Feedback|Screenshot|PDF-Version)$")));
        }
        // Distinct keeps a string used in several places from being reported more than once.
        Assert.Empty(missing.Distinct());
    }

    /// <summary>An interpolated string's text as FormattableString.Format gives it: holes become {0}, {1} … with their format.</summary>
    private static string Format(string interpolated)
    {
        // Counts the holes left to right, so "Seite {page} von {pages}" becomes "Seite {0} von
        // {1}".
        int index = 0;
        return Regex.Unescape(Regex.Replace(interpolated, @"\{([^{}]*)\}", m =>
        {
            var hole = m.Groups[1].Value;
            // Keeps a trailing alignment and format spec, so the hole "n,5:F2" gives ",5:F2" and
            // becomes "{0,5:F2}"; colons, parentheses and ? are excluded so a ternary inside a
            // hole is not taken as a format.
            var format = Regex.Match(hole, @"(,\s*-?\d+)?(:[^:()?]*)?$");
            return "{" + index++ + format.Value + "}";
        }));
    }

    [AvaloniaFact]
    public void J56_AWrongKeyIsRefusedAndNothingIsStored()
    {
        var vm = new MainViewModel();
        // The key pair is freshly generated, so a licence signed with it cannot verify against the
        // app's own key.
        var (_, otherKey) = LicenseService.GenerateKeyPair();
        var foreign = LicenseService.CreateLicense(new LicenseInfo("Max", "max@example.org", 1, DateTime.UtcNow), otherKey);

        Assert.False(vm.ApplyLicense(foreign));
        // Text that is not a licence at all is refused as well.
        Assert.False(vm.ApplyLicense("KEIN-SCHLUESSEL"));
        Assert.False(vm.IsLicensed);
        Assert.Equal("Demo – nicht lizenziert", vm.LicenseStatus);
        // Nothing was written to the licence store by either failed attempt.
        Assert.Null(LicenseStore.Default().Load());
    }

    [AvaloniaFact]
    public void J57_AboutAndTheUserGuideOpenWithTheirText()
    {
        var owner = new MainWindow();
        owner.Show();
        var help = new HelpWindow();
        help.Show(owner);
        // Only TextBlocks in the logical tree are read; "Öffnen und Speichern" is one of the
        // guide's section texts.
        var texts = help.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Öffnen und Speichern", texts);
        var about = new AboutWindow();
        about.Show(owner);
        Assert.Contains(about.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>(), t => t.Text?.Contains("offline") == true);
        help.Close();
        about.Close();
        owner.Close();
    }
}
