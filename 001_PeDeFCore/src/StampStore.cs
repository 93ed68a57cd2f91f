/*
 * Stores stamps in one folder: text stamps as a single JSON list file, image stamps as separate
 * PNG files. AddText and RemoveText read the whole list through TextStamps, change it and write it
 * back through Write. They only write when TextStamps returned a List, which it does only when the
 * file was missing or could be read. Image stamps are named by local time to the millisecond and
 * are deleted only from inside the folder.
 */
using System.Text.Json;

namespace PeDeF.Core;

/// <summary>Die gespeicherten Stempel im Benutzerordner.</summary>
public sealed class StampStore
{
    private readonly string _directory;

    public StampStore(string directory) => _directory = directory;

    public static StampStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF", "stamps"));

    private string ListFile => Path.Combine(_directory, "textstempel.json");

    public IReadOnlyList<TextStamp> TextStamps()
    {
        try
        {
            // A missing file or a JSON null both give a new empty List, which AddText may then
            // fill and write.
            return File.Exists(ListFile)
                ? JsonSerializer.Deserialize<List<TextStamp>>(File.ReadAllText(ListFile)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // An unreadable list reads as an empty array, never a List, so AddText and RemoveText
            // can tell it apart and leave the file alone.
            return Array.Empty<TextStamp>();
        }
    }

    public void AddText(TextStamp stamp)
    {
        // An unreadable list is not overwritten: that would lose every saved stamp.
        if (TextStamps() is not List<TextStamp> list) return;
        // Contains uses record value equality, so a stamp with the same text, color, lines and
        // flags counts as a duplicate.
        if (!list.Contains(stamp)) // derselbe Stempel mehrfach wäre nur im Weg
        { list.Add(stamp); Write(list); }
    }

    public void RemoveText(TextStamp stamp)
    {
        if (TextStamps() is not List<TextStamp> list) return;
        // The file is rewritten only if a matching stamp was actually removed.
        if (list.Remove(stamp)) Write(list);
    }

    public IReadOnlyList<string> ImageStamps()
    {
        try
        {
            return Directory.Exists(_directory)
                ? Directory.GetFiles(_directory, "*.png")
                           .OrderByDescending(File.GetCreationTimeUtc).ToList()
                : new List<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Array.Empty<string>(); }
    }

    public string AddImage(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        var file = Path.Combine(_directory,
            $"stempel-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        OwnerOnlyFile.WriteBytes(_directory, file, png);
        return file;
    }

    public void RemoveImage(string path)
    {
        var full = Path.GetFullPath(path);
        // The separator suffix stops a neighbouring folder whose name begins with the same text
        // from matching.
        if (full.StartsWith(Path.GetFullPath(_directory) + Path.DirectorySeparatorChar,
                StringComparison.Ordinal) && File.Exists(full))
            File.Delete(full);
    }

    private void Write(List<TextStamp> stamps) =>
        OwnerOnlyFile.WriteText(_directory, ListFile, JsonSerializer.Serialize(stamps));
}
