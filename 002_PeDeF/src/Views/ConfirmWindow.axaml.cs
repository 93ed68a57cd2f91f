/*
 * Yes/no dialog showing a message, whose buttons close it with the result true or false for the
 * caller.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.Core;

namespace PeDeF.Views;

public partial class ConfirmWindow : Window
{
    public ConfirmWindow() { InitializeComponent(); }
    /// <summary>
    /// Chains to this() so InitializeComponent creates the named controls before they are filled; a
    /// null yesLabel falls back to a localized default.
    /// </summary>
    public ConfirmWindow(string message, string? yesLabel = null) : this()
    {
        MessageText.Text = message;
        YesButton.Content = yesLabel ?? Loc.T("Fortfahren");
        NoButton.Content = Loc.T("Abbrechen");
    }

    private void OnYes(object? sender, RoutedEventArgs e) => Close(true);
    private void OnNo(object? sender, RoutedEventArgs e) => Close(false);
}
