/*
 * Collects a note text in a window whose second constructor fills in the label, start text,
 * watermark and button caption from its arguments, then focuses the input and selects the start
 * text once the window has opened.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace PeDeF.Views;

/// <summary>
/// Modaler Eingabedialog (mehrzeilig) für Notiztexte.
/// Rückgabe über Close(string?): der eingegebene Text bei OK,
/// null bei Abbrechen/Schließen.
/// </summary>
public partial class TextPromptWindow : Window
{
    public TextPromptWindow()
    {
        InitializeComponent();
    }

    public TextPromptWindow(string title, string label,
        string? initial = null,
        string okButton = "OK", string? placeholder = null)
    {
        InitializeComponent();
        Title = title;
        PromptLabel.Text = label;
        NoteInput.Text = initial;
        // Without a placeholder, the label text doubles as the watermark.
        NoteInput.Watermark = placeholder ?? label;
        OkButton.Content = okButton;

        // Selecting all text means typing at once replaces the initial value.
        Opened += (_, _) =>
        {
            NoteInput.Focus();
            NoteInput.SelectAll();
        };
    }

    /// <summary>
    /// Hands back the text as it stands, without trimming.
    /// </summary>
    private void OnOk(object? sender, RoutedEventArgs e) => Close(NoteInput.Text);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
