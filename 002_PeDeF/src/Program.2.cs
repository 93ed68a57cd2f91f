using System;
using Avalonia;

namespace PeDeF;

/// <summary>
/// Builds the Avalonia app and starts it under the classic desktop lifetime, which App expects in
/// order to create its main window.
/// </summary>
sealed class Program
{
    // Initialization code. Called first by the .NET runtime.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
