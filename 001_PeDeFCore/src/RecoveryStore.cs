using System.Text.Json;

namespace PeDeF.Core;

/// <summary>
/// <b>Wiederherstellung nach dem Absturz.</b>
///
/// Einen offenen Stand in <i>eigene</i> Dateien schreiben, die die geöffnete
/// Datei unberührt lassen, und beim nächsten Start zurückgeben, was noch
/// nicht aufgeräumt wurde.
///
/// Die Kopie wird zuerst unter einem eigenen Namen (<c>.neu</c>) geschrieben und
/// erst dann auf die bestehende umbenannt: Reißt das Schreiben ab, bleibt der
/// letzte volle Entwurf stehen statt einer halb fertigen Datei.
/// </summary>
public sealed class RecoveryStore
{
    private readonly string _directory;

    public RecoveryStore(string directory) => _directory = directory;

    /// <summary>Der übliche Ordner im Nutzerbereich.</summary>
    public static RecoveryStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF", "recovery"));

    /// <summary>Wo die Datei der Kopie liegt (zum Prüfen, ob noch etwas geblieben ist).</summary>
    public string FileOf(RecoveryEntry entry) => FileOf(entry.Id);

    /// <summary>
    /// Ids keep only ASCII letters and digits, so "a-1" and "a1" both map to "a1.pdf" and share one
    /// copy.
    /// </summary>
    private string FileOf(string id) => Path.Combine(_directory, Safe(id) + ".pdf");
    private string DescriptionOf(string id) => Path.Combine(_directory, Safe(id) + ".json");

    /// <summary>
    /// Schreibt eine Sicherungskopie. <paramref name="write"/> legt sie unter dem
    /// übergebenen Pfad an; hier wird anschließend auf die endgültige Stelle umbenannt.
    /// </summary>
    // Außerhalb von Windows wird der Ordner nur für den Benutzer angelegt.
    public void Save(RecoveryEntry entry, Action<string> write)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(write);
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(_directory);
        else
            Directory.CreateDirectory(_directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var target = FileOf(entry.Id);
        var tmp = target + ".neu";
        // If write throws, the previous copy stays in place. A leftover ".neu" file is deleted by
        // Remove.
        write(tmp);
        // Replaces the old copy in a single rename.
        File.Move(tmp, target, overwrite: true);
        // The description is written only after the move, so a fresh description never refers to a
        // half-written copy.
        File.WriteAllText(DescriptionOf(entry.Id), JsonSerializer.Serialize(entry));
    }

    /// <summary>Alle noch nicht aufgeräumten Sicherungen, neueste zuerst.</summary>
    public IReadOnlyList<RecoveryEntry> Pending()
    {
        if (!Directory.Exists(_directory)) return Array.Empty<RecoveryEntry>();
        var list = new List<RecoveryEntry>();
        foreach (var file in Directory.GetFiles(_directory, "*.json"))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<RecoveryEntry>(File.ReadAllText(file));
                // Pending needs both files. Descriptions without an id or without their PDF are
                // skipped but left on disk.
                if (entry is not null && entry.Id?.Length > 0 && File.Exists(FileOf(entry.Id)))
                    list.Add(entry);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                // Eine beschädigte Beschreibung darf den Start nicht verhindern.
            }
        }
        return list.OrderByDescending(e => e.SavedAtUtc).ToList();
    }

    /// <summary>Eine Kopie samt Beschreibung aufräumen.</summary>
    public void Remove(string id)
    {
        // Also removes a ".neu" file left by an interrupted save.
        foreach (var path in new[] { FileOf(id), FileOf(id) + ".neu", DescriptionOf(id) })
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public void Clear()
    {
        if (!Directory.Exists(_directory)) return;
        // Deletes every file in the folder, not just .pdf and .json. Subfolders are left alone.
        foreach (var path in Directory.GetFiles(_directory))
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string Safe(string id)
    {
        var cleaned = new string(id.Where(char.IsAsciiLetterOrDigit).ToArray());
        // Ids with no usable character all fall back to this one name and share one slot.
        return cleaned.Length > 0 ? cleaned : "kopie";
    }
}
