namespace PeDeF.Core;

/// <summary>Beschreibung einer Sicherungskopie zur Wiederherstellung.</summary>
public sealed record RecoveryEntry(string Id, string Name, string OriginalPath, DateTime SavedAtUtc);
