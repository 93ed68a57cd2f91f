/*
 * Covers the window actions that need Windows, and the print layout math that does not. Buttons
 * are pressed by calling the window's private handler through reflection. On this platform, each
 * handler must end in its status message and leave the one-page document as it was. The layout
 * tests feed PrintOptions to SheetLayout and compare the page indices per sheet, the grid shape
 * and a poster tile's offset.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using PeDeF.Printing;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J58–J60 end on Linux in the program's own message; the print layout rules hold everywhere.</summary>
public class WindowsOnlyJobTests
{
    /// <summary>Presses a button of the window: calls its click handler as the XAML joins it.</summary>
    internal static void Click(MainWindow window, string handler, object? sender = null)
        => typeof(MainWindow).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(window, [sender ?? window, new RoutedEventArgs()]);

    [AvaloniaTheory]
    [InlineData("OnPrintClick", "Drucken ist nur unter Windows verfügbar.")]
    [InlineData("OnReadAloudClick", "Vorlesen steht nur unter Windows zur Verfügung.")]
    [InlineData("OnInsertFromScannerClick", "Scannen steht nur unter Windows zur Verfügung.")]
    public async Task J58_J60_EndInTheProgramsMessageOnLinux(string handler, string message)
    {
        var (window, vm) = await TestApp.OpenAsync(TestPdf.Make([("Text", 100, 100)]));

        Click(window, handler);

        Assert.Equal(message, vm.StatusMessage);
        Assert.Single(vm.Pages);
        window.Close();
    }

    [Fact]
    public void NUpSheetsHoldTheirPagesInOrder()
    {
        // Four pages per sheet splits five pages into one full sheet and one sheet holding the
        // last page; six per sheet lays out as 3 by 2.
        var sheets = SheetLayout.Sheets(new PrintOptions("p", [0, 1, 2, 3, 4], PagesPerSheet: 4));

        Assert.Equal([[0, 1, 2, 3], [4]], sheets.Select(s => s.ToArray()));
        Assert.Equal((3, 2), SheetLayout.Grid(6));
    }

    [Fact]
    public void BookletSheetsFoldIntoReadingOrder()
    {
        var sheets = SheetLayout.Sheets(new PrintOptions("p", [0, 1, 2, 3, 4, 5], Booklet: true));

        // Six pages fill eight booklet slots, so two slots are Blank.
        Assert.Equal([[SheetLayout.Blank, 0], [1, SheetLayout.Blank], [5, 2], [3, 4]], sheets.Select(s => s.ToArray()));
    }

    [Fact]
    public void APosterTilesThePageOverSeveralSheets()
    {
        var options = new PrintOptions("p", [0], Poster: true, ScalePercent: 200);
        var area = new SheetRect(0, 0, 595, 842);

        // At 200 %, an A4 page needs twice the area's width and height, so 2 by 2 sheets. The tile
        // at (1, 0) shifts the page left by one area width, to -595.
        Assert.Equal((2, 2), SheetLayout.PosterGrid(options, area, 595, 842, 1));
        Assert.Equal(-595, SheetLayout.PosterPlace(options, area, 1, 0, 595, 842, 1).X);
    }
}
