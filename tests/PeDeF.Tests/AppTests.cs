using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PeDeF.ViewModels;
using PeDeF.Views;

[assembly: AvaloniaTestApplication(typeof(PeDeF.Tests.TestApp))]
// The app cleans up stale conversion folders at its start, so tests that convert must not run beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeDeF.Tests;

/// <summary>The real App, on Avalonia's headless platform with Skia drawing.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>A main window, shown, with <paramref name="pdf"/> opened through the program's own open path.</summary>
    public static async Task<(MainWindow Window, MainViewModel Vm)> OpenAsync(byte[] pdf, string name = "test.pdf")
    {
        var window = new MainWindow { Width = 1280, Height = 900 };
        window.Show();
        await window.OpenPathAsync(TestPdf.Save(pdf, name));
        var vm = (MainViewModel)window.DataContext!;
        await Until(() => vm.Thumbnails.Count == vm.Pages.Count && vm.Thumbnails.All(t => t.Image is not null) && !vm.IsLoading);
        return (window, vm);
    }

    /// <summary>Runs the UI thread until <paramref name="done"/> holds (at most ten seconds).</summary>
    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 400 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(done(), "condition not reached in time");
    }
}

public class AppTests
{
    [AvaloniaFact]
    public async Task OpeningATwoPagePdfShowsBothPagesAndThumbnails()
    {
        var (window, vm) = await TestApp.OpenAsync(TestPdf.Make([("Eins", 100, 100)], [("Zwei", 100, 100)]), "zwei-seiten.pdf");

        Assert.Equal(2, vm.Pages.Count);
        Assert.All(vm.Pages, p => Assert.NotNull(p.Image));
        Assert.Equal(2, vm.Thumbnails.Count);
        Assert.EndsWith("zwei-seiten.pdf", vm.DocumentName);
        window.Close();
    }
}
