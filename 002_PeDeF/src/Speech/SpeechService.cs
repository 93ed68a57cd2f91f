using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Speech.Synthesis;

namespace PeDeF.Speech;

/// <summary>
/// Text vorlesen über die SAPI-Sprachausgabe von Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SpeechService : ISpeechService
{
    /// <summary>Eine je Vorlesevorgang.</summary>
    private SpeechSynthesizer? _synth;
    /// <summary>
    /// Guards _synth, because SpeakCompleted is raised on another thread.
    /// </summary>
    private readonly object _gate = new();

    public bool IsSpeaking
    {
        // True from Speak until the output completes or Stop clears _synth.
        get { lock (_gate) return _synth is not null; }
    }

    /// <summary>
    /// Die zum Vorlesen aktivierten Stimmen.
    /// <para>
    /// Ganz ohne aktivierte Stimme bleibt die Liste leer.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Voices()
    {
        // A short-lived synthesizer only for listing; it is disposed once the names are read.
        using var synth = new SpeechSynthesizer();
        return synth.GetInstalledVoices()
            .Where(v => v.Enabled)
            .Select(v => v.VoiceInfo.Name ?? string.Empty)
            .Where(n => n.Length > 0)
            .ToList();
    }

    /// <summary>Bricht laufendes Vorlesen ab und liest <paramref name="text"/> vor.</summary>
    public void Speak(string text, string? voice = null, int rate = 0)
    {
        lock (_gate)
        {
            // The previous output is cancelled and disposed first, so two outputs never overlap.
            StopLocked();
            var synth = new SpeechSynthesizer();
            synth.SetOutputToDefaultAudioDevice();
            // The value is clamped to the -10..10 range that SpeechSynthesizer.Rate accepts.
            synth.Rate = Math.Clamp(rate, -10, 10);
            if (!string.IsNullOrEmpty(voice))
            {
                // Eine gespeicherte Stimme kann entfernt worden sein: Dann wird mit der
                // Windows-Voreinstellung gesprochen, statt das Vorlesen platzen zu lassen.
                try { synth.SelectVoice(voice); } catch (ArgumentException) { }
            }
            synth.SpeakCompleted += (sender, _) =>
            {
                // Nur das Ende der aktuellen Ausgabe räumt auf – nicht das einer
                // älteren, die längst durch eine neuere ersetzt wurde.
                lock (_gate)
                {
                    if (ReferenceEquals(sender, _synth))
                        StopLocked();
                }
            };
            _synth = synth;
            // SpeakAsync returns at once; the end is reported through SpeakCompleted.
            synth.SpeakAsync(text);
        }
    }

    public void Stop()
    {
        lock (_gate)
            StopLocked();
    }

    private void StopLocked()
    {
        if (_synth is null) return;
        // Cancelling may throw on a synthesizer that has already finished. The catch lets Dispose
        // and the reset still happen.
        try { _synth.SpeakAsyncCancelAll(); } catch { }
        _synth.Dispose();
        _synth = null;
    }

    public void Dispose() => Stop();
}
