using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PeDeF.Speech;

/// <summary>
/// Vorlesen mit dem mitgelieferten macOS-Synthesizer <c>say</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacSpeechService : ISpeechService
{
    private const string Say = "/usr/bin/say";

    /// <summary><c>say</c> spricht 170 Wörter je Minute bei Tempo 0.</summary>
    private const double DefaultWordsPerMinute = 170;
    /// <summary>
    /// Guards _process, because the Exited handler runs on another thread.
    /// </summary>
    private readonly object _gate = new();
    private Process? _process;

    /// <summary>
    /// Die Stimmen des Systems als Anzeigename und Sprachkennung.
    /// <para>
    /// <c>say -v ?</c> liefert je Zeile den Namen der Stimme, dann die Sprache und
    /// hinter einem Doppelkreuz einen Beispielsatz, der hier draußen bleibt.
    /// </para>
    /// </summary>
    public static IReadOnlyList<(string Name, string Locale)> Voices()
    {
        var info = new ProcessStartInfo(Say);
        info.ArgumentList.Add("-v");
        info.ArgumentList.Add("?");
        info.RedirectStandardOutput = true;

        // The output is read to the end before WaitForExit, so a full pipe cannot stall say. Every
        // call starts a new process and blocks until it ends.
        using var say = Process.Start(info)!;
        var output = say.StandardOutput.ReadToEnd();
        say.WaitForExit();
        return ParseVoices(output);
    }

    public static IReadOnlyList<(string Name, string Locale)> ParseVoices(string output)
    {
        // Lines without a locale followed by '#' are dropped; Distinct removes repeated
        // name/locale pairs.
        return output.Split('\n')
            .Select(line => VoiceLine.Match(line))
            .Where(m => m.Success)
            .Select(m => (m.Groups["name"].Value, m.Groups["locale"].Value))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Verdreifacht das Tempo alle zehn Schritte, von einem Drittel bei −10
    /// bis zum Dreifachen bei +10.
    /// </summary>
    public static int WordsPerMinute(int rate)
    {
        rate = Math.Clamp(rate, -10, 10);
        // Example: rate 5 gives 170 · 3^0.5 ≈ 294 wpm, -10 gives 57, +10 gives 510.
        return (int)Math.Round(DefaultWordsPerMinute * Math.Pow(3, rate / 10.0));
    }

    public void Speak(string text, string? voice = null, int rate = 0)
    {
        var info = new ProcessStartInfo(Say) { RedirectStandardInput = true };

        // Die gespeicherte Stimme kann fehlen: Benutzerdefinierte Stimmen lassen sich
        // in den Systemeinstellungen löschen. Dann wird ohne sie gesprochen, sonst
        // bräche das Vorlesen beim ersten Mal ab.
        if (!string.IsNullOrEmpty(voice) && Voices().Any(v => v.Name == voice))
        {
            info.ArgumentList.Add("-v");
            info.ArgumentList.Add(voice);
        }
        // At rate 0 no -r is passed, and say keeps its own default rate.
        if (rate != 0)
        {
            info.ArgumentList.Add("-r");
            info.ArgumentList.Add(WordsPerMinute(rate).ToString(CultureInfo.InvariantCulture));
        }
        // "-f -" liest den Text von der Standardeingabe statt von der Befehlszeile:
        // Er kann Zeichen enthalten, die sonst als Optionen gelesen würden.
        info.ArgumentList.Add("-f");
        info.ArgumentList.Add("-");

        lock (_gate)
        {
            // Any running say is killed first, so only one voice speaks at a time.
            StopLocked();
            var say = Process.Start(info)!;
            say.EnableRaisingEvents = true;
            say.Exited += (_, _) =>
            {
                lock (_gate)
                {
                    // A process that was replaced may still exit later; only the current one may
                    // clear _process, or it would kill its successor.
                    if (ReferenceEquals(say, _process))
                        StopLocked();
                }
            };
            _process = say;
            // Der Text kommt von der Standardeingabe, nicht von der Befehlszeile:
            // Er kann ein Doppelkreuz enthalten, das sonst als Option gelesen würde.
            _ = Task.Run(() =>
            {
                // The write runs outside the lock so Speak does not wait for say to take the text.
                // If Stop kills or disposes the process first, the write fails with one of the
                // caught exceptions and the text is dropped.
                try
                {
                    say.StandardInput.Write(text);
                    say.StandardInput.Close();
                }
                catch (Exception ex) when (ex is System.IO.IOException or ObjectDisposedException
                    or InvalidOperationException)
                {
                }
            });
        }
    }

    public void Stop()
    {
        lock (_gate)
            StopLocked();
    }

    private void StopLocked()
    {
        if (_process is null) return;
        try
        {
            // The process can end between HasExited and Kill; the catch covers that race, so
            // Dispose and the reset still run.
            if (!_process.HasExited) _process.Kill();
        }
        catch (InvalidOperationException) { }
        _process.Dispose();
        _process = null;
    }

    public void Dispose() => Stop();

    // Name der Stimme, Sprachkennung (etwa de_DE) und das Doppelkreuz vor dem Beispielsatz.
    private static readonly Regex VoiceLine = new(
        """^(?<name>\S.*?)\s+(?<locale>[a-z]{2,3}_[A-Za-z0-9]+)\s+#""",
        RegexOptions.CultureInvariant);
}
