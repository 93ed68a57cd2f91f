namespace PeDeF.Core;

/// <summary>Creates/writes files and directories the app owns (temp/per-user only, not
/// part of any user document) owner-only (POSIX 0700 dirs / 0600 files) rather than
/// relying on the ambient umask.</summary>
internal static class OwnerOnlyFile
{
    private const UnixFileMode DirMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private const UnixFileMode FilePermissions = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Same as <c>Directory.CreateDirectory</c>, but on Unix also resets an
    /// already existing directory to owner-only permissions.</summary>
    public static void EnsureDirectory(string directory)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            return;
        }

        Directory.CreateDirectory(directory, DirMode);
        // CreateDirectory applies the mode only to a new directory, so an existing one is reset to
        // 0700 explicitly.
        File.SetUnixFileMode(directory, DirMode);
    }

    public static void WriteBytes(string directory, string path, byte[] data)
    {
        EnsureDirectory(directory);
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllBytes(path, data);
            return;
        }

        // UnixCreateMode sets 0600 at creation, so the file is never briefly readable under the
        // umask. An existing file is truncated and keeps its old mode.
        using var handle = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = FilePermissions,
        });
        handle.Write(data);
    }

    public static void WriteText(string directory, string path, string text)
        => WriteBytes(directory, path, new System.Text.UTF8Encoding(false).GetBytes(text));
}
