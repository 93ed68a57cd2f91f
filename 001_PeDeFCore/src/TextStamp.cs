using System.Text.Json;

namespace PeDeF.Core;

/// <summary>Ein Text-Stempel, wie ihn der Stempel-Dialog baut und das Einfügen auf die Seite bringt.</summary>
public sealed record TextStamp(
    string Text, string ColorHex,
    string? Line2 = null, string? Line3 = null,
    bool WithDate = false, bool WithTime = false)
{
    /// <summary>
    /// Blank lines are dropped and the rest trimmed, so a stamp with only Line3 set prints one
    /// line.
    /// </summary>
    private IEnumerable<string> TextLines() =>
        new[] { Text, Line2, Line3 }
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l!.Trim());

    /// <summary>Die Liste im Dialog: „Geheim · 1. Mai · 08:30".</summary>
    public string Label(string dateWord, string timeWord) =>
        string.Join(" · ", TextLines().Append(WithDate ? dateWord : null)
                                      .Append(WithTime ? timeWord : null)
                                      .OfType<string>());

    /// <summary>Der Text so, wie er auf die Seite kommt; die Zeit steht in der letzten Zeile.</summary>
    public string Compose(DateTime now)
    {
        // Invariant culture keeps the format fixed. With both flags, date and time share one line.
        var stamp = (WithDate, WithTime) switch
        {
            (true, true) => now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            (true, false) => now.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
            (false, true) => now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            _ => null,
        };
        // Lines are joined with "\n" on every platform.
        return string.Join('\n', stamp is null ? TextLines() : TextLines().Append(stamp));
    }
}
