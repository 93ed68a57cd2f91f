/*
 * Code-behind for a window that passes the typed key to the main view model's ApplyLicense and
 * shows a localized success or failure message.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PeDeF.Core;
using PeDeF.ViewModels;

namespace PeDeF.Views;

public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
    }

    private void OnActivate(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless DataContext is a MainViewModel, so whoever opens the window must set
        // it first.
        if (DataContext is not MainViewModel vm) return;
        var key = KeyInput.Text ?? string.Empty;
        bool ok = vm.ApplyLicense(key);
        ResultText.IsVisible = true;
        if (ok)
        {
            ResultText.Text = Loc.T("Lizenz gültig – aktiviert.");
            ResultText.Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x85, 0x5F));
            // On success, input is locked so the key cannot be applied again; on failure, both
            // controls stay usable for another try.
            ActivateButton.IsVisible = false;
            KeyInput.IsEnabled = false;
        }
        else
        {
            ResultText.Text = Loc.T("Dieser Schlüssel ist ungültig oder abgelaufen.");
            ResultText.Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
