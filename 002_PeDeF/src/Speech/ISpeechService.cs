namespace PeDeF.Speech;

/// <summary>Vorlesen über die Sprachausgabe des Systems.</summary>
public interface ISpeechService : IDisposable
{
    /// <summary>Bricht laufendes Vorlesen ab und liest <paramref name="text"/> vor.</summary>
    void Speak(string text, string? voice = null, int rate = 0);

    void Stop();
}
