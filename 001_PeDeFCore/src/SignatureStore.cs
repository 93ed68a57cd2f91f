/*
 * Keeps signature images as PNG files in one folder: Save names each file by local time to the
 * millisecond and returns its path, List gives them newest first by creation time, and Delete acts
 * only on files inside that folder.
 */
namespace PeDeF.Core;

/// <summary>
/// Die gespeicherten Unterschriften (PNG, mit durchsichtigem Hintergrund) im Benutzerordner.
/// </summary>
public sealed class SignatureStore
{
    private readonly string _directory;

    public SignatureStore(string directory) => _directory = directory;

    public static SignatureStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF", "signatures"));

    public IReadOnlyList<string> List()
    {
        try
        {
            // A missing folder or any failure while reading gives an empty list instead of an
            // exception.
            return Directory.Exists(_directory)
                ? Directory.GetFiles(_directory, "*.png")
                           .OrderByDescending(File.GetCreationTimeUtc)
                           .ToList()
                : new List<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    public string Save(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        var file = Path.Combine(_directory,
            $"unterschrift-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        OwnerOnlyFile.WriteBytes(_directory, file, png);
        return file;
    }

    public void Delete(string path)
    {
        var full = Path.GetFullPath(path);
        // GetFullPath resolves parts like ".." first; the appended separator keeps a sibling
        // folder such as "signatures2" from passing the prefix test, and the ordinal comparison is
        // case-sensitive.
        if (full.StartsWith(Path.GetFullPath(_directory) + Path.DirectorySeparatorChar,
                StringComparison.Ordinal) && File.Exists(full))
            File.Delete(full);
    }
}
