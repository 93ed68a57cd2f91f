// Stand-in for the scanner: the program reaches a scanning device only on Windows (WIA), and no
// device is here. Acquire copies the image that PEDEF_SCANNER_IMAGE names into the work folder, as
// if it had just been scanned; without it the scan counts as cancelled.
namespace PeDeF.Services;

public static class ScannerService
{
    /// <summary>Path of the scanned image in <paramref name="workDir"/>, or null when cancelled.</summary>
    public static string? Acquire(string workDir)
    {
        var source = Environment.GetEnvironmentVariable("PEDEF_SCANNER_IMAGE");
        if (string.IsNullOrEmpty(source)) return null;
        var target = Path.Combine(workDir, "scan" + Path.GetExtension(source));
        File.Copy(source, target, overwrite: true);
        return target;
    }
}
