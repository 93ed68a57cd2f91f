using System.Runtime.Versioning;

namespace PeDeF.Printing;

/// <summary>What a print job should look like. Pure description of the job: the
/// result never depends on which printers are installed, only <see cref="PrinterName"/>
/// has to be resolved at the moment of printing.</summary>
public sealed record PrintOptions(
    string PrinterName,
    IReadOnlyList<int> Pages,
    int Copies = 1,
    bool Collate = true,
    bool Reverse = false,
    bool Grayscale = false,
    PrintSides Sides = PrintSides.OneSided,
    PrintOrientation Orientation = PrintOrientation.Auto,
    string? PaperName = null,
    PrintScaling Scaling = PrintScaling.Fit,
    double ScalePercent = 100,
    int PagesPerSheet = 1,
    bool Booklet = false,
    bool WithComments = true,
    bool Poster = false);
