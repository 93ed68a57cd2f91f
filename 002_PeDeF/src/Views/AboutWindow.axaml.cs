/*
 * Fills the version and license labels once, at construction, from the running assembly and the
 * shared app state; OnClose closes the window.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        VersionText.Text = $"Version {version}";
        LicenseText.Text = AppState.Current.LicenseStatus;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
