using System.Text.Json;

namespace PeDeF.Core;

/// <summary>Ein Eintrag der Wiederherstellung: Kennung, Name, Originalpfad und Zeitpunkt der Rettungskopie.</summary>
public sealed record RecoveryEntry(string Id, string Name, string OriginalPath, DateTime SavedAtUtc);

/// <summary>
/// Rettungskopien der offenen PDFs im Nutzerordner: je Eintrag eine <c>.pdf</c>-Kopie und eine
/// <c>.json</c>-Beschreibung daneben.
/// </summary>
public sealed class RecoveryStore
{
    private readonly string _directory;

    public RecoveryStore(string directory) =>
        _directory = directory;

    /// <summary>Im Nutzerordner unter Roaming\PeDeF\recovery.</summary>
    public static RecoveryStore Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "PeDeF", "recovery"));

    public string FileOf(RecoveryEntry entry) => FileOf(entry.Id);

    /// <summary>Im Dateinamen bleiben nur ASCII-Buchstaben und Ziffern der Kennung.</summary>
    private string FileOf(string id) => Path.Combine(_directory, Safe(id) + ".pdf");

    private string DescriptionOf(string id) => Path.Combine(_directory, Safe(id) + ".json");

    /// <summary>
    /// <paramref name="write"/> schreibt die Rettungskopie erst in eine Zwischendatei; danach ersetzt diese die alte
    /// Kopie, und zuletzt wird die Beschreibung geschrieben.
    /// </summary>
    public void Save(RecoveryEntry entry, Action<string> write)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(write);

        // Unix systems get a folder readable only by its owner (read, write, execute for the
        // user); on Windows the folder inherits the profile's rights.
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(_directory);
        else
            Directory.CreateDirectory(_directory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        string target = FileOf(entry.Id);
        // The pending file sits next to the target so the move stays inside one folder and swaps
        // the copy in one step; a failed write leaves the previous copy in place.
        string pending = target + ".neu";

        write(pending);
        File.Move(pending, target, overwrite: true);
        // The description is written last, so a listed entry always has a finished copy; a crash
        // before this line leaves a copy without a description, which Pending ignores.
        File.WriteAllText(DescriptionOf(entry.Id), JsonSerializer.Serialize(entry));
    }

    /// <summary>Vorhandene Rettungskopien, neueste zuerst; Beschreibungen ohne Kopie oder unlesbare fallen weg.</summary>
    public IReadOnlyList<RecoveryEntry> Pending()
    {
        if (!Directory.Exists(_directory)) return Array.Empty<RecoveryEntry>();
        var entries = new List<RecoveryEntry>();

        foreach (string file in Directory.GetFiles(_directory, "*.json"))
        {
            try
            {
                RecoveryEntry? entry = JsonSerializer.Deserialize<RecoveryEntry>(File.ReadAllText(file));
                // Entries with an empty Id or whose copy file is gone are dropped, so Pending only
                // offers copies that can be opened.
                if (entry is { Id.Length: > 0 } && File.Exists(FileOf(entry.Id))) entries.Add(entry);
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException
                                          or UnauthorizedAccessException)
            {
            }
        }
        return entries.OrderByDescending(e => e.SavedAtUtc).ToList();
    }

    public void Remove(string id)
    {
        // A leftover pending file from an interrupted Save is removed too; every missing or locked
        // file is skipped without an error.
        foreach (string path in new[] { FileOf(id), FileOf(id) + ".neu", DescriptionOf(id) })
            try { File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
    }

    /// <summary>Löscht alle Dateien im Ordner; was sich nicht löschen lässt, bleibt liegen.</summary>
    public void Clear()
    {
        if (!Directory.Exists(_directory)) return;

        foreach (string file in Directory.GetFiles(_directory))
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
    }

    /// <summary>
    /// Only ASCII letters and digits survive, so an id cannot reach outside the folder; an id with
    /// none of them maps to "kopie", and different ids can share one file name this way.
    /// </summary>
    private static string Safe(string id) => new string(id.Where(char.IsAsciiLetterOrDigit).ToArray()) is { Length: > 0 } s
        ? s : "kopie";
}
