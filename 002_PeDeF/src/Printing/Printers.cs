/*
 * Sends printer lookups and print jobs to MacPrintService on macOS or PrintService on Windows. On
 * any other platform the queries return an empty list, null or false, and Print throws
 * PlatformNotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace PeDeF.Printing;

/// <summary>
/// One printing interface for every platform: the Windows spool driver and the
/// macOS CUPS printer behave differently, so the view only ever speaks this.
/// </summary>
public static class Printers {
    /// <summary>
    /// The macOS check comes first, and the Windows call is reached only when IsWindows is true.
    /// </summary>
    public static IReadOnlyList<string> Installed() {
        if (OperatingSystem.IsMacOS()) {
            return MacPrintService.InstalledPrinters();
        }
        return OperatingSystem.IsWindows()
            ? PrintService.InstalledPrinters()
            : Array.Empty<string>();
    }

    public static string? Default() {
        if (OperatingSystem.IsMacOS()) {
            return MacPrintService.DefaultPrinter();
        }
        return OperatingSystem.IsWindows()
            ? PrintService.DefaultPrinter() : null;
    }

    public static IReadOnlyList<(string Name, int WidthMm, int HeightMm)>
        PaperSizes(string printerName) {
        if (OperatingSystem.IsMacOS()) {
            return MacPrintService.PaperSizes(printerName);
        }
        return OperatingSystem.IsWindows()
            ? PrintService.PaperSizes(printerName) : Array.Empty<(string, int, int)>();
    }

    public static bool CanDuplex(string printerName) {
        if (OperatingSystem.IsMacOS()) {
            return MacPrintService.CanDuplex(printerName);
        }
        // The && short-circuit means PrintService is never called on a platform other than
        // Windows.
        return OperatingSystem.IsWindows() && PrintService.CanDuplex(printerName);
    }

    public static void Print(
        PrintOptions options,
        Func<int, byte[]> renderPage,
        Func<int, (double widthPt, double heightPt)> pageSizePt) {
        if (OperatingSystem.IsMacOS()) {
            MacPrintService.Print(options, renderPage, pageSizePt);
        } else if (OperatingSystem.IsWindows()) {
            // The Windows service is created as a new instance for each job, while the macOS
            // service is static.
            new PrintService().Print(options, renderPage, pageSizePt);
        } else {
            throw new PlatformNotSupportedException();
        }
    }
}
