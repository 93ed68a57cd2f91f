using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using PeDeF.Views;

namespace PeDeF;

public partial class App : Application
{
    /// <summary>
    /// Loads the XAML markup for this application object; it has to run before any resources or
    /// styles it declares are used.
    /// </summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A main window is only created under the classic desktop lifetime; under any other
        // lifetime none is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
