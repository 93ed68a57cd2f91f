using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PeDeF.Views;

/// <summary>
/// Einfaches Lese-Fenster zum Anzeigen (und Kopieren) von Text, etwa
/// von erkanntem Text.
/// </summary>
public partial class TextResultWindow : Window
{
    public TextResultWindow()
    {
        InitializeComponent();
    }

    public TextResultWindow(string title, string text) : this()
    {
        Title = title;
        ResultBox.Text = text;
    }

    private async void OnCopy(object? sender, RoutedEventArgs e)
    {
        // Clipboard can be null when no top-level clipboard is available; copying is then skipped.
        if (Clipboard is not null)
            await Clipboard.SetTextAsync(ResultBox.Text ?? string.Empty);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
