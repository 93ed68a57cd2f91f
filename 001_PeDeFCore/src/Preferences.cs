using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeDeF.Core;

/// <summary>
/// One device-level record — <i>not</i> per document: reading rate, window state, language,
/// theme and view defaults. No personal content lives here, and nothing leaves the device.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Opening a file opens another window instead of re-rendering this one (PoC tweaks).</summary>
    public bool OpenInNewWindow { get; set; }

    /// <summary>Read-aloud reading rate.</summary>
    public int ReadRate { get; set; }

    /// <summary>
    /// Keep the recent-file history (PoC tweaks). Default on.
    /// </summary>
    public bool RememberRecent { get; set; } = true;

    /// <summary>Blank page size as a readable paper size, e.g. A4 (PoC blankPageSize).</summary>
    public string BlankPageSize { get; set; } = "A4";

    /// <summary>New blank pages lie landscape (PoC blankPageLandscape).</summary>
    public bool BlankPageLandscape { get; set; }

    /// <summary>Interface language code — "" (auto), or a language such as "de" or "en".</summary>
    public string Language { get; set; } = "";

    /// <summary>
    /// Recently opened files as a grid instead of the default plain list (PoC tweaks recentView).
    /// </summary>
    public bool RecentAsGrid { get; set; }

    /// <summary>UI colour scheme.</summary>
    public string Theme { get; set; } = "Light";

    /// <summary>Show the toolbar.</summary>
    public bool ShowToolbar { get; set; } = true;

    /// <summary>Show the status bar.</summary>
    public bool ShowStatusBar { get; set; } = true;

    /// <summary>Zoom a newly opened document starts at (e.g. FitWidth).</summary>
    public string DefaultZoom { get; set; } = "FitWidth";

    /// <summary>View mode a newly opened document starts in (e.g. Continuous).</summary>
    public string DefaultViewMode { get; set; } = "Continuous";

    /// <summary>
    /// Zero on first start and whenever a key is missing from the file.
    /// </summary>
    public double WindowX { get; set; }
    public double WindowY { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// Whether to warn before closing several tabs at once (PoC tweaks) — on by default, also when the key is
    /// absent from the file, hence the code-side default.
    /// </summary>
    public bool WarnOnCloseMultipleTabs { get; set; } = true;

    /// <summary>
    /// Autosave-copy interval: minutes between crash-safety copies of an open edited document (PoC tweak).
    /// </summary>
    public int AutoSaveMinutes { get; set; } = 5;

    /// <summary>Author name stamped on annotations — the PoC tweaks' <c>annotation_author</c>.</summary>
    public string AnnotationAuthor { get; set; } = "";

    /// <summary>Read-aloud voice name — the PoC tweaks' <c>read_voice</c>.</summary>
    public string ReadVoice { get; set; } = "";

    /// <summary>Highlight fillable form fields (the PoC tweaks' <c>highlight_editable_fields</c>) — on by default.</summary>
    public bool HighlightFormFields { get; set; } = true;

    /// <summary>
    /// Page background tint — White (no tint, PoC default) or another named tint (the PoC tweaks' <c>page_color</c>).
    /// </summary>
    public string PaperColor { get; set; } = "White";
}

/// <summary>
/// Reads/writes the device's <see cref="AppSettings"/> as JSON. A missing store loads as defaults (first start).
/// </summary>
public sealed class AppSettingsService
{
    private readonly string _storePath;

    /// <param name="storePath">Full path of the JSON store.</param>
    public AppSettingsService(string storePath) => _storePath = storePath;

    /// <summary>
    /// The user's application-data folder + PeDeF/settings.json — device-level, deliberately outside the Documents tree.
    /// On Linux this is $XDG_CONFIG_HOME/PeDeF/settings.json, or ~/.config/PeDeF/settings.json.
    /// </summary>
    public static AppSettingsService Default() =>
        new(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF"), "settings.json"));

    /// <summary>Load the record; any read/parse failure yields a fresh default with the recent history switched off.</summary>
    public AppSettings Load()
    {
        // A missing file means a first start, so the recent history stays on here.
        if (!File.Exists(_storePath)) return new AppSettings();
        try
        {
            // Keys missing from the file keep their initializer defaults. A file holding JSON null
            // yields a default with the recent history off, unlike a missing file.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_storePath), JsonOptions) ?? new AppSettings { RememberRecent = false };
        }
        catch
        {
            return new AppSettings { RememberRecent = false };
        }
    }

    /// <summary>Persist atomically; returns false on any I/O failure.</summary>
    public bool Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        try
        {
            string directory = Path.GetDirectoryName(_storePath)!;
            if (!string.IsNullOrEmpty(directory))
            {
                // On Unix the owner-only mode applies only when the directory is created, and an
                // existing directory keeps its mode.
                if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
                else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Writing beside the target and then moving over it means a failed write leaves the
            // previous file intact.
            string temp = _storePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOptions));
            // Permissions are limited to owner read/write before the move, so the final file never
            // exists with wider access.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, _storePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// With no naming policy the keys are the property names, and matching is case-sensitive by
    /// default. Renaming a property therefore loses its stored value, which then loads as the
    /// initializer default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
