using System.Text.Json;

namespace PeDeF.Core;

/// <summary>Die zuletzt geöffneten Dateien — einfach pro Benutzer als JSON-Liste gespeichert.</summary>
public sealed class RecentFilesService
{
    private const int MaxEntries = 50;

    private static readonly JsonSerializerOptions JsonOptions =
        new() { WriteIndented = false };

    private readonly string _storePath;

    public RecentFilesService(string storePath) => _storePath = storePath;

    public static RecentFilesService Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF", "recent.json"));

    public IReadOnlyList<RecentFile> Load()
    {
        try
        {
            if (!File.Exists(_storePath)) return Array.Empty<RecentFile>();
            // Any read or parse failure ends in the catch below and gives an empty list.
            var raw = JsonSerializer.Deserialize<List<RecentFile>>(File.ReadAllText(_storePath), JsonOptions);
            if (raw is null) return Array.Empty<RecentFile>();
            // Nur absolute, lokale PDF-Pfade: Die Liste liegt im Klartext in der
            // Profildatei, die man von Hand bearbeiten kann. Die jüngsten zuerst.
            return raw
                .Where(f => IsSafePath(f.Path))
                .Select(f => f with { Name = Path.GetFileName(f.Path) })
                .OrderByDescending(f => f.LastOpenedUtc)
                .ToList();
        }
        catch { return Array.Empty<RecentFile>(); }
    }

    // Nur lokale, absolute Pfade auf PDF-Dateien; UNC-Pfade werden abgelehnt.
    private static bool IsSafePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return false;
        // The raw string is checked first. Any path starting with two separators is refused, which
        // includes extended "\\?\" forms.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
            return false;
        // UNC-Pfad "\\Host\Freigabe" und erweitertes "\\?\UNC\Host\Freigabe":
        var root = Path.GetPathRoot(path);
        if (root?.StartsWith(@"\\", StringComparison.Ordinal) == true
            || root?.StartsWith(@"//", StringComparison.Ordinal) == true)
            return false;
        // The extension match ignores case, so "A.PDF" passes.
        return string.Equals(Path.GetExtension(path), ".pdf",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Merkt sich eine geöffnete Datei (ganz vorne, jede Stelle nur einmal).</summary>
    public IReadOnlyList<RecentFile> Add(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal))
            return Load(); // UNC-Pfade landen gar nicht erst in der Profildatei
        // Normalising before the check and the duplicate test makes "x\..\b.pdf" and "b.pdf" one
        // entry. Relative input resolves against the current directory.
        var full = Path.GetFullPath(path);
        if (!IsSafePath(full)) return Load();
        var list = Load().Where(f => !PathEquals(f.Path, full)).ToList();
        long size = 0;
        // A missing or locked file is still listed, with size 0.
        try { size = new FileInfo(full).Length; } catch { }
        list.Insert(0, new RecentFile(full, Path.GetFileName(full), DateTime.UtcNow, size));
        // The new entry sits at the front, so the 50 kept are the newest.
        if (list.Count > MaxEntries) list = list.Take(MaxEntries).ToList();
        Save(list);
        // Returned even when Save failed, so this list may not be on disk.
        return list;
    }

    public IReadOnlyList<RecentFile> Remove(string path)
    {
        var list = Load().Where(f => !PathEquals(f.Path, path)).ToList();
        Save(list);
        return list;
    }

    public void Clear() => Save(Array.Empty<RecentFile>());

    private void Save(IReadOnlyList<RecentFile> list)
    {
        try
        {
            OwnerOnlyFile.WriteText(
                Path.GetDirectoryName(_storePath) ?? ".", _storePath,
                JsonSerializer.Serialize(list, JsonOptions));
        }
        catch { /* "zuletzt geöffnet" ist Komfort, kein Grund fürs Anhalten */ }
    }

    /// <summary>
    /// Case is ignored on Windows only. Both sides are made absolute before comparing.
    /// </summary>
    private static bool PathEquals(string a, string b) => string.Equals(
        Path.GetFullPath(a), Path.GetFullPath(b),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

/// <summary>Eine zuletzt geöffnete Datei.</summary>
public sealed record RecentFile(string Path, string Name, DateTime LastOpenedUtc, long SizeBytes);
