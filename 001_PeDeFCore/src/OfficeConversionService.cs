/*
 * Converts one input file by running LibreOffice's soffice headless. The executable is found once,
 * when the instance is built, by probing fixed install paths for the current OS. ConvertAsync then
 * creates an owner-only output directory and a fresh throwaway user profile, and writes registry
 * settings into that profile that turn off macros, link updates and HTML image import. It starts
 * soffice with an explicit argument list and drains both output streams while it waits. The wait
 * is bounded by a three-minute watchdog that kills the whole process tree. The call returns the
 * path of the expected output file, or throws if that file is missing or the exit code is
 * non-zero. Profiles are deleted in the background after a delay, and CleanupStaleDirectories
 * sweeps any temp directories with the known prefixes that were left behind.
 */
using System.Diagnostics;

namespace PeDeF.Core;

/// <summary>Converts Office/OpenDocument/RTF/HTML documents to PDF through a headless
/// LibreOffice (soffice).</summary>
public sealed class OfficeConversionService
{
    /// <summary>Fail closed instead of waiting forever on a hung converter.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Public so that working copies created elsewhere with this prefix are caught by the sweep in
    /// CleanupStaleDirectories.
    /// </summary>
    public const string WorkDirPrefix = "pedef-work-";

    /// <summary>
    /// Reflects only the probe made at construction; a LibreOffice installed or removed later is
    /// not noticed by this instance.
    /// </summary>
    public bool IsAvailable => SofficePath is not null;

    /// <param name="inputFilter">Optional LibreOffice input filter, passed on as <c>--infilter</c>.</param>
    public async Task<string> ConvertAsync(string inputPath, string targetFormat, string outputDirectory,
        string? inputFilter = null, CancellationToken cancellationToken = default)
    {
        // Checked before any directory is created, so a missing converter leaves nothing behind in
        // temp.
        var soffice = SofficePath ?? throw new InvalidOperationException(Loc.T("LibreOffice wurde nicht gefunden."));
        // On Unix a new directory gets mode 0700, but an already existing directory keeps its
        // current mode.
        CreatePrivateDirectory(outputDirectory);

        // A GUID per call gives every conversion its own profile, so the hardening settings below
        // always apply and no profile is shared between concurrent calls.
        var profile = Path.Combine(Path.GetTempPath(), "pedef-lo-" + Guid.NewGuid().ToString("N"));
        CreatePrivateDirectory(profile);
        CreatePrivateDirectory(Path.Combine(profile, "user"));
        // The settings must be on disk before soffice starts, because they are read when it
        // initializes the profile.
        await File.WriteAllTextAsync(
            Path.Combine(profile, "user", "registrymodifications.xcu"), HardeningXcu, cancellationToken);

        var startInfo = new ProcessStartInfo(soffice)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = outputDirectory,
        };
        startInfo.ArgumentList.Add("--headless");
        startInfo.ArgumentList.Add("--norestore");
        startInfo.ArgumentList.Add("--invisible");
        startInfo.ArgumentList.Add("-env:UserInstallation=" + new Uri(profile).AbsoluteUri);
        if (inputFilter is not null)
        {
            startInfo.ArgumentList.Add("--infilter=" + inputFilter);
        }

        startInfo.ArgumentList.Add("--convert-to");
        startInfo.ArgumentList.Add(targetFormat);
        startInfo.ArgumentList.Add("--outdir");
        startInfo.ArgumentList.Add(outputDirectory);
        // Added through ArgumentList, so paths containing spaces or quotes reach soffice as single
        // arguments without any shell quoting.
        startInfo.ArgumentList.Add(inputPath);

        Process? process = null;
        try
        {
            process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException(Loc.T("LibreOffice konnte nicht gestartet werden."));
            // Both pipes are read concurrently so that soffice cannot block on a full pipe buffer;
            // stdout is drained and discarded, and stderr is kept for the error message.
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            _ = process.StandardOutput.ReadToEndAsync(cancellationToken);
            // The caller's token or the three-minute timer can each end the wait, and both cases
            // reach the catch below.
            using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            watchdog.CancelAfter(Timeout);
            try
            {
                await process.WaitForExitAsync(watchdog.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops any helper processes soffice started.
                KillTree(process);
                throw new InvalidOperationException(Loc.T("Konvertierung hat zu lange gedauert und wurde abgebrochen."));
            }

            // e.g. "pdf:writer_web_pdf_Export" → file extension "pdf".
            var extension = targetFormat.Split(':')[0];
            // For example, input /in/report.docx with target "pdf:writer_pdf_Export" expects
            // outputDirectory/report.pdf.
            var produced = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(inputPath) + "." + extension);
            if (process.ExitCode != 0 || !File.Exists(produced))
            {
                // stderr is awaited only on failure; the process has already exited at this point,
                // so the read completes.
                var detail = await errorTask;
                throw new InvalidOperationException(
                    Loc.F($"Konvertierung fehlgeschlagen (Code {process.ExitCode}). {detail.Trim()}"));
            }

            return produced;
        }
        finally
        {
            // This covers exceptions thrown after the start, so no soffice process outlives the
            // call.
            if (process is not null && !process.HasExited)
            {
                KillTree(process);
            }

            process?.Dispose();
            var profileToDelete = profile;
            // Deletion is delayed by ten seconds and not awaited, so the return is not held up;
            // any failure is swallowed and left to CleanupStaleDirectories.
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                try
                {
                    Directory.Delete(profileToDelete, true);
                }
                catch
                {
                    // best effort only (`CleanupStaleDirectories` clears leftovers on the next start)
                }
            });
        }
    }

    /// <summary>Best-effort stop of the given process *and every child it spawned*.</summary>
    private static void KillTree(Process process)
    {
        try
        {
            // Throws if the process has already exited; the catch turns that into a no-op.
            process.Kill(entireProcessTree: true);
        }
        catch
        {
            // Already exited on its own in the meantime - nothing left to do.
        }
    }

    /// <summary>Creates a private directory: on Windows the per-user temp location is
    /// relied upon, on Unix the directory is created with POSIX 0700.</summary>
    private static void CreatePrivateDirectory(string path)
    {
        // On Windows the directory is created with default permissions and no mode is set.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }

        const UnixFileMode DirMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(path, DirMode);
    }

    /// <summary>Removes private temp directories left behind if the app crashed mid-run.
    /// Best-effort: LibreOffice profiles ("pedef-lo-*"), conversion scratch
    /// ("pedef-conv-*") and working copies ("pedef-work-*").</summary>
    public static void CleanupStaleDirectories()
    {
        var temp = Path.GetTempPath();
        // Each pattern is a prefix followed by a wildcard, matched only against directories
        // directly inside the temp path.
        foreach (var pattern in new[] { "pedef-lo-*", "pedef-conv-*", WorkDirPrefix + "*" })
        {
            foreach (var directory in Directory.EnumerateDirectories(temp, pattern))
            {
                try
                {
                    // Recursive, so a profile or scratch tree is removed together with all of its
                    // contents.
                    Directory.Delete(directory, true);
                }
                catch
                {
                    // still in use / no access - skip, we'll try again next start
                }
            }
        }
    }

    /// <summary>Hardening profile for headless conversion: macros disabled,
    /// linked/external content never updated, no HTML images fetched.</summary>
    private const string HardeningXcu = """
                                        <?xml version="1.0" encoding="UTF-8"?>
                                        <oor:items xmlns:oor="http://openoffice.org/2001/registry" xmlns:xs="http://www.w3.org/2001/XMLSchema">
                                         <item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="MacroSecurityLevel" oor:op="fuse"><value>3</value></prop></item>
                                         <item oor:path="/org.openoffice.Office.Common/Security/Scripting"><prop oor:name="DisableMacrosExecution" oor:op="fuse"><value>true</value></prop></item>
                                         <item oor:path="/org.openoffice.Office.Writer/Content/Update/Link"><prop oor:name="Input" oor:op="fuse"><value>0</value></prop></item>
                                         <item oor:path="/org.openoffice.Office.Calc/Content/Update/Link"><prop oor:name="Mode" oor:op="fuse"><value>0</value></prop></item>
                                         <item oor:path="/org.openoffice.Office.Common/Filter/HTML/Import"><prop oor:name="NumberOfImages" oor:op="fuse"><value>0</value></prop></item>
                                        </oor:items>
                                        """;

    private static string? FindSoffice()
    {
        var candidates = OperatingSystem.IsWindows()
            ? new[] { @"C:\Program Files\LibreOffice\program\soffice.exe", @"C:\Program Files (x86)\LibreOffice\program\soffice.exe" }
            : OperatingSystem.IsMacOS()
                ? new[] { "/Applications/LibreOffice.app/Contents/MacOS/soffice" }
                : new[] { "/usr/bin/soffice", "/usr/local/bin/soffice", "/opt/libreoffice/program/soffice" };

        // Candidates are tried in the listed order and the first existing file wins; null when
        // none exists, which makes ConvertAsync throw.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Initialized once per instance, at construction.
    /// </summary>
    public string? SofficePath { get; } = FindSoffice();
}
