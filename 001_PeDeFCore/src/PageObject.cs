namespace PeDeF.Core;

/// <summary>
/// One clickable object on a page — an image, a drawing fragment, or a text span — for the
/// "click an object to take its style" feature.
/// </summary>
/// <param name="PageIndex">The zero-based page the object is on.</param>
/// <param name="Index">The object's stable index for that page and kind.</param>
/// <param name="X">The left edge, in points, measured down from the top-left of the page.</param>
/// <param name="Y">The top edge, in points, measured down from the top-left of the page.</param>
/// <param name="Width">The width, in points.</param>
/// <param name="Height">The height, in points.</param>
public sealed record PageObject(int PageIndex, int Index, double X, double Y, double Width, double Height);
