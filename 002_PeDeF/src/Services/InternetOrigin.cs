using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PeDeF.Services;

/// <summary>
/// Kennzeichnet eine Datei als aus dem Internet stammend.
/// <para>
/// Windows merkt sich die Netzherkunft einer Datei im verborgenen NTFS-Datenstrom
/// <c>Zone.Identifier</c>, macOS als erweitertes Attribut <c>com.apple.quarantine</c>.
/// </para>
/// </summary>
internal static class InternetOrigin
{
    /// <summary>Kennzeichnet <paramref name="path"/> als Netzherkunft.</summary>
    public static void Mark(string path)
    {
        // Only IOException is swallowed; other exceptions reach the caller. On other platforms
        // nothing is written.
        try
        {
            if (OperatingSystem.IsWindows())
                File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
            else if (OperatingSystem.IsMacOS())
                MarkQuarantined(path);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Setzt auf macOS das Quarantäne-Attribut.
    /// </summary>
    private static void MarkQuarantined(string path)
    {
        var encoding = Encoding.UTF8;
        // Fields are separated by ';'. The time is Unix seconds as eight lowercase hex digits,
        // e.g. 1700000000 becomes 6553f100.
        var value = $"0081;{DateTimeOffset.UtcNow.ToUnixTimeSeconds():x8};PeDeF;";
        var bytes = encoding.GetBytes(value);
        // setxattr returns 0 on success. Any other result becomes an IOException, which Mark
        // swallows.
        if (setxattr(path, "com.apple.quarantine", bytes, (nuint)bytes.Length, 0, 0) != 0)
            throw new IOException(Marshal.GetLastPInvokeErrorMessage());
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int setxattr(string path, string name, byte[] value, nuint size,
        uint position, int options);
}
