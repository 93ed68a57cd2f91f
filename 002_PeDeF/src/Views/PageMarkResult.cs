namespace PeDeF.Views;

/// <summary>
/// Ergebnis eines Seitenmarkierungs-Dialogs: die gewählten Optionen und ob
/// bereits vorhandene Markierungen entfernt werden sollen.
/// </summary>
/// <param name="Options">Die gewählten Optionen.</param>
/// <param name="RemoveExisting">Ob bereits vorhandene Markierungen entfernt werden sollen.</param>
public sealed record PageMarkResult<T>(T Options, bool RemoveExisting) where T : class;
