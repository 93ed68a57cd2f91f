/*
 * Enumerates print choices for page scaling, orientation and one- or two-sided output.
 */
namespace PeDeF.Printing;

public enum PrintScaling
{
    Fit,
    Actual,
    Custom
}

public enum PrintOrientation
{
    Auto,
    Portrait,
    Landscape
}

public enum PrintSides
{
    OneSided,
    LongEdge,
    ShortEdge
}
