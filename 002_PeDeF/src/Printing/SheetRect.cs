namespace PeDeF.Printing;

/// <summary>Where one tile lies on the paper, in the page's margin units (hundredths of an inch).</summary>
public readonly record struct SheetRect(double X, double Y, double Width, double Height);
