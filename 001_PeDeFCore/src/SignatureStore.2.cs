namespace PeDeF.Core;

/// <summary>
/// Gespeicherte Unterschriftsbilder — auf Klick wiederverwendbar. Bilder als PNG im Nutzerordner; neueste zuerst.
/// </summary>
public sealed class SignatureStore
{
    private readonly string _directory;

    public SignatureStore(string directory) => _directory = directory;

    /// <summary>Im Nutzerordner unter Roaming\PeDeF\signatures.</summary>
    public static SignatureStore Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "PeDeF", "signatures"));

    /// <summary>Gespeicherte Bilder, neueste zuerst — fehlender oder unlesbarer Ordner ist leer, kein Fehler.</summary>
    public IReadOnlyList<string> List()
    {
        try
        {
            return Directory.Exists(_directory)
                ? Directory.GetFiles(_directory, "*.png").OrderByDescending(File.GetCreationTimeUtc).ToList()
                : new List<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public string Save(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        // Names carry the time to the millisecond; two saves within the same millisecond would get
        // the same name.
        string file = Path.Combine(_directory, $"unterschrift-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        OwnerOnlyFile.WriteBytes(_directory, file, png);
        return file;
    }

    /// <summary>Nur innerhalb des eigenen Ordners — ein fremder Pfad wird abgelehnt statt gelöscht.</summary>
    public void Delete(string path)
    {
        string full = Path.GetFullPath(path);
        // The trailing separator keeps a sibling folder whose name starts with the same text from
        // passing the prefix check.
        string folder = Path.GetFullPath(_directory) + Path.DirectorySeparatorChar;

        // Ordinal comparison is case-sensitive, so a path spelled with a different case is refused
        // rather than deleted.
        if (full.StartsWith(folder, StringComparison.Ordinal) && File.Exists(full))
            File.Delete(full);
    }
}
