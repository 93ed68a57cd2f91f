namespace PeDeF.Core;

/// <summary>
/// Die Angaben zur Person, die in eine selbst signierte digitale ID geschrieben werden; nichts davon ist vertraulich.
/// </summary>
public sealed record DigitalIdRequest(
    string Name,
    string? Organization = null,
    string? Email = null,
    string? Country = null,
    int ValidYears = 5);
