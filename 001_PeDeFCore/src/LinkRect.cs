namespace PeDeF.Core;

/// <summary>
/// Ein anklickbarer Linkbereich auf einer Seite.
/// </summary>
public sealed record LinkRect(double X, double Y, double Width, double Height, string Target);
