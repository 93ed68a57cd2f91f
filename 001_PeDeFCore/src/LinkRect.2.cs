namespace PeDeF.Core;

/// <summary>Ein Link-Bereich auf der Seite mit seinem Ziel.</summary>
public sealed record LinkRect(double X, double Y, double Width, double Height, string Target);
