namespace PeDeF.Core;

/// <summary>Eine gespeicherte digitale ID: Pfad der PFX-Datei und die angezeigten Zertifikatsangaben.</summary>
public sealed record DigitalId(
    string Path, string Name, string Issuer, DateTime ValidFrom, DateTime ValidUntil, string Thumbprint, bool SelfSigned)
{
    /// <summary>
    /// ValidUntil is stored as UTC by the store, so comparing with UtcNow keeps both sides on the
    /// same clock.
    /// </summary>
    public bool Expired => DateTime.UtcNow > ValidUntil;
}
