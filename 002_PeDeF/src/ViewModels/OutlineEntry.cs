using Avalonia;
using PeDeF.Core;

namespace PeDeF.ViewModels;

/// <summary>
/// Sicht auf einen Lesezeichen-Knoten.
/// </summary>
public sealed record OutlineEntry(string Title, int PageIndex, int Level)
{
    /// <summary>Texteinzug je Ebene, damit die Hierarchie erkennbar bleibt.</summary>
    public Thickness Indent => new(Level * 14, 0, 0, 0);

    /// <summary>Ziel gefunden? Ohne Ziel kann zur Seite nicht gesprungen werden.</summary>
    public bool HasTarget => PageIndex >= 0;
}
