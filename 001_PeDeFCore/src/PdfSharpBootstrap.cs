using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace PeDeF.Core;

/// <summary>Einmalige Initialisierung der PDFsharp-Schriftauflösung, bevor der erste Typ benutzt wird.</summary>
internal static class PdfSharpBootstrap
{
    /// <summary>
    /// Runs when the module loads, so the font resolver is set before any PDFsharp drawing.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => GlobalFontSettings.FontResolver = new EmbeddedFontResolver();
}
