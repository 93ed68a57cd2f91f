using System.Text.Json;

namespace PeDeF.Core;

/// <summary>Ein Textstempel aus der Liste — Beschriftung und Farbe, wie sie im Stempel-Dialog stehen.</summary>
public sealed record TextStamp(string Text, string ColorHex);

/// <summary>
/// Gespeicherte Stempel — Texte in einer Liste (JSON), Bilder als PNG im Nutzerordner; neueste zuerst.
/// Bibliothek wie die Unterschriftsbilder, aber getrennt: ein Stempel ist kein Zeichnen zum Signieren,
/// sondern ein Bild zum auf jede Seite legen.
/// </summary>
public sealed class StampStore
{
    private readonly string _directory;

    public StampStore(string directory) => _directory = directory;

    /// <summary>Im Nutzerordner unter Roaming\PeDeF\stamps.</summary>
    public static StampStore Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "PeDeF", "stamps"));

    /// <summary>
    /// The list file sits in the same folder as the stamp images; its .json extension keeps it out
    /// of ImageStamps.
    /// </summary>
    private string ListFile => Path.Combine(_directory, "textstempel.json");

    /// <summary>Gespeicherte Textstempel — fehlender oder unlesbarer Speicher ist leer, kein Fehler.</summary>
    public IReadOnlyList<TextStamp> TextStamps()
    {
        try
        {
            return File.Exists(ListFile)
                ? JsonSerializer.Deserialize<List<TextStamp>>(File.ReadAllText(ListFile)) ?? new List<TextStamp>()
                : new List<TextStamp>();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException
                                      or UnauthorizedAccessException)
        {
            return Array.Empty<TextStamp>();
        }
    }

    /// <summary>Merkt einen Textstempel — einen gleichen (Beschriftung und Farbe) gibt es nur einmal.</summary>
    public void AddText(TextStamp stamp)
    {
        List<TextStamp> stamps = TextStamps().ToList();
        // Records compare by value, so the same text in the same colour counts as a duplicate;
        // colour strings differing only in case are kept as two stamps.
        if (stamps.Contains(stamp)) return;

        stamps.Add(stamp);
        Write(stamps);
    }

    public void RemoveText(TextStamp stamp)
    {
        List<TextStamp> stamps = TextStamps().ToList();
        // The list file is rewritten only when something was removed; an unknown stamp changes
        // nothing.
        if (stamps.Remove(stamp)) Write(stamps);
    }

    /// <summary>Gespeicherte Stempel-Bilder, neueste zuerst — fehlender oder unlesbarer Ordner ist leer, kein Fehler.</summary>
    public IReadOnlyList<string> ImageStamps()
    {
        try
        {
            return Directory.Exists(_directory)
                ? Directory.GetFiles(_directory, "*.png").OrderByDescending(File.GetCreationTimeUtc).ToList()
                : new List<string>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public string AddImage(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        // Same naming as signatures: two images added within one millisecond would collide.
        string file = Path.Combine(_directory, $"stempel-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        OwnerOnlyFile.WriteBytes(_directory, file, png);
        return file;
    }

    /// <summary>Nur innerhalb des eigenen Ordners — ein fremder Pfad wird abgelehnt statt gelöscht.</summary>
    public void RemoveImage(string path)
    {
        string full = Path.GetFullPath(path);
        // The separator appended here stops a neighbouring folder such as "stamps2" from matching
        // the prefix.
        string folder = Path.GetFullPath(_directory) + Path.DirectorySeparatorChar;

        if (full.StartsWith(folder, StringComparison.Ordinal) && File.Exists(full))
            File.Delete(full);
    }

    private void Write(List<TextStamp> stamps)
    {
        // Every change rewrites the whole list, which was read again just before; two writers at
        // once can lose each other's change.
        OwnerOnlyFile.WriteText(_directory, ListFile, JsonSerializer.Serialize(stamps));
    }
}
