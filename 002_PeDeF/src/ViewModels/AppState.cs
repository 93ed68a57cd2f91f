using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PeDeF.Core;
using PeDeF.Core.Licensing;

namespace PeDeF.ViewModels;

/// <summary>Anwendungsweiter Zustand – Hosting-Fassade über den Core-Kernen
/// (<see cref="AppSettingsService"/>, <see cref="RecentFilesService"/>,
/// <see cref="LicenseStore"/>): lädt/persistiert und hält für die UI gespiegelt.</summary>
public partial class AppState : ObservableObject
{
    private const string LicensePublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHRBxUMg4YOpNVQh+1UPDWp0KRwKUIilZiFuvKiQJ4KycONi4dWviMfuroPYe0D6m9gklnwryJNx7DTjWT15Ydw==";

    private readonly bool _initialized;
    private readonly RecentFilesService _recent = RecentFilesService.Default();
    private readonly AppSettingsService _settingsService = AppSettingsService.Default();
    private IReadOnlyList<RecentFile> _allRecent = System.Array.Empty<RecentFile>();
    private readonly LicenseStore _licenseStore = LicenseStore.Default();

    public static AppState Current { get; } = new();
    public AppSettings Settings { get; }
    public RecoveryStore Recovery { get; } = RecoveryStore.Default();

    /// <summary>Gefiltert fürs Tab-Grid (Backing-Liste = <see cref="_allRecent"/>).</summary>
    public ObservableCollection<RecentItem> RecentFiles { get; } = new();
    [ObservableProperty] public partial bool HasRecentFiles { get; set; }
    [ObservableProperty] public partial string? RecentQuery { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RecentAsList))] public partial bool RecentAsGrid { get; set; }
    public bool RecentAsList => !RecentAsGrid;

    [ObservableProperty] public partial bool RememberRecent { get; set; }
    public LicenseInfo? License { get; private set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LicenseStatus))] public partial bool IsLicensed { get; set; }
    public string LicenseStatus => IsLicensed && License is { } l
        ? Loc.F($"Lizenziert für {l.Name}") + (l.Seats > 1 ? Loc.F($" ({l.Seats} Plätze)") : string.Empty)
        : Loc.T("Demo – nicht lizenziert");

    private AppState()
    {
        Settings = _settingsService.Load();
        // Der Lizenzschlüssel liegt im LicenseStore, nicht in den Einstellungen.
        License = LicenseService.Validate(_licenseStore.Load() ?? string.Empty, LicensePublicKey);
        IsLicensed = License is not null;
        // Recent-Gitterdarstellung aus den Einstellungen.
        RecentAsGrid = Settings.RecentAsGrid;
        // Privatsphäre: Verlauf nur, wenn gewünscht; sonst gespeicherten Verlauf löschen.
        RememberRecent = Settings.RememberRecent;
        if (RememberRecent) SetRecent(_recent.Load()); else _recent.Clear();
        _initialized = true;
    }

    /// <summary>Einstellungen persistieren (Ansichts-Wechsel u. ä. schreiben direkt).
    /// Gibt false zurück wenn das Schreiben fehlschlug (Read-only-Profil) – der Versuch ist kein Datenverlust.</summary>
    public bool SaveSettings() => _settingsService.Save(Settings);

    /// <summary>Die Ansicht hat Einstellungen geändert (z.&#160;B. Optionsdialog): MainWindow wendet an.</summary>
    public event System.Action? SettingsChanged;

    /// <summary>Dialog/Ansicht: Einstellungen persistieren + anwenden. Gibt true bei Erfolg zurück.</summary>
    public bool CommitSettings()
    {
        var ok = SaveSettings();
        SettingsChanged?.Invoke();
        return ok;
    }

    /// <summary>Persistenz-Fehler sichtbar machen (Event, ohne Cross-Assembly-Abhängigkeit).</summary>
    public event System.Action? SettingsSaveFailed;

    /// <summary>Datei als „zuletzt geöffnet" merken (an die Liste vorne einfügen), wenn aktiviert.</summary>
    public void AddRecent(string path) { if (RememberRecent) SetRecent(_recent.Add(path)); }

    /// <summary>Einen Eintrag dauerhaft aus der Recent-Liste löschen.</summary>
    public void RemoveRecent(string path) => SetRecent(_recent.Remove(path));

    /// <summary>Einträge dauerhaft aus der Recent-Liste löschen (Persistenz per
    /// <see cref="RecentFilesService"/>). Ecken-X-Button: ohne Auswahl die ganze Liste leeren,
    /// sonst die ausgewählten Einträge entfernen.</summary>
    public void ClearRecentOrSelection()
    {
        var selected = RecentFiles.Where(r => r.IsSelected).Select(r => r.Path).ToList();
        if (selected.Count == 0) { _recent.Clear(); SetRecent(System.Array.Empty<RecentFile>()); }
        else { var l = _allRecent; foreach (var p in selected) l = _recent.Remove(p); SetRecent(l); }
    }

    /// <summary>Vollliste (ungefiltert) setzen; sichtbare Liste neu ableiten.</summary>
    private void SetRecent(IReadOnlyList<RecentFile> list) { _allRecent = list; ApplyRecentFilter(); }

    private void ApplyRecentFilter()
    {
        var q = RecentQuery?.Trim();
        // Filter: Teilstring im Pfad, Groß-/Kleinschreibung egal; Reihenfolge stets wie _allRecent.
        var shown = string.IsNullOrEmpty(q) ? (IEnumerable<RecentFile>)_allRecent
            : _allRecent.Where(f => f.Path.Contains(q, System.StringComparison.OrdinalIgnoreCase));
        RecentFiles.Clear();
        foreach (var f in shown) RecentFiles.Add(new RecentItem(f));
        HasRecentFiles = _allRecent.Count > 0;
    }

    /// <summary>Lizenzschlüssel prüfen und bei Gültigkeit speichern. Gibt die erkannte Lizenz zurück
    /// oder null, wenn der Schlüssel ungültig ist.</summary>
    public LicenseInfo? ApplyLicense(string licenseKey)
    {
        var info = LicenseService.Validate(licenseKey, LicensePublicKey);
        if (info is null) return null;

        _licenseStore.Save(licenseKey);
        License = info;
        IsLicensed = true;
        OnPropertyChanged(nameof(LicenseStatus));
        return info;
    }

    // [ObservableProperty] feuert bei Belegung im Konstruktor ⇒ Persistenz erst nach _initialized.
    partial void OnRecentQueryChanged(string? value) => ApplyRecentFilter();

    partial void OnRecentAsGridChanged(bool value)
    {
        if (!_initialized) return;
        Settings.RecentAsGrid = value;
        SaveSettings();
    }

    partial void OnRememberRecentChanged(bool value)
    {
        if (!_initialized) return;
        Settings.RememberRecent = value;
        // Privatsphäre zuerst: ein Fehlschlag der Kleinstsettings-Datei darf das Verlauf-Löschen nicht verhindern.
        var saved = SaveSettings();
        if (value) SetRecent(_recent.Load()); else { _recent.Clear(); SetRecent(System.Array.Empty<RecentFile>()); }
        // Schreibfehler sichtbar melden (Read-only-Profil) – sonst gilt die Deaktivierung nach Neustart als verloren.
        if (!saved) SettingsSaveFailed?.Invoke();
    }
}
