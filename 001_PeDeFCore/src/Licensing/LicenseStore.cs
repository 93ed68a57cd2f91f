namespace PeDeF.Core.Licensing;

/// <summary>
/// Der gespeicherte Lizenzschlüssel – eine Textdatei im App-Datenordner neben settings.json,
/// nur für den Besitzer lesbar. Geprüft wird er allein von <see cref="LicenseService.Validate"/>.
/// </summary>
public sealed class LicenseStore
{
    private readonly string _path;

    public LicenseStore(string path) => _path = path;

    public static LicenseStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PeDeF", "license.key"));

    /// <summary>Der gespeicherte Schlüssel, oder null, wenn keiner gespeichert oder lesbar ist.</summary>
    public string? Load()
    {
        try { return File.Exists(_path) ? File.ReadAllText(_path).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Save(string key) => OwnerOnlyFile.WriteText(Path.GetDirectoryName(_path)!, _path, key.Trim());
}
