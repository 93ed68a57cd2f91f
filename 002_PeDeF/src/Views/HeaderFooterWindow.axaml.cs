/*
 * Dialog that collects header and footer text for six positions, a font size and an optional page
 * range, and returns them as a PageMarkResult. OK validates the input and shows errors inline,
 * Remove returns null options with the flag set, and Cancel returns null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.Core;

namespace PeDeF.Views;

public partial class HeaderFooterWindow : Window
{
    private readonly int _pageCount;
    private readonly string? _fileName;

    /// <summary>
    /// Avalonia needs a parameterless constructor to load the window from XAML; this one assumes
    /// one page and no existing marks.
    /// </summary>
    public HeaderFooterWindow() : this(1, false, null)
    {
    }

    public HeaderFooterWindow(int pageCount, bool hasExisting, string? fileName)
    {
        InitializeComponent();
        PlaceholderHint.Text = Loc.T("Platzhalter: {page} = Seite, {pages} = Seitenzahl gesamt, {date} = Datum, {file} = Dateiname");
        _pageCount = pageCount;
        _fileName = fileName;

        // Replace and Remove are shown only when marks already exist; OnOk also reads this
        // visibility.
        ReplaceInput.IsVisible = hasExisting;
        RemoveButton.IsVisible = hasExisting;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        Close(new PageMarkResult<HeaderFooterOptions>(null, true));
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A blank font-size box falls back to 10, a blank pages field means no range, and a
            // bad range throws the FormatException caught below.
            var options = new HeaderFooterOptions(
                HeaderLeft.Text,
                HeaderCenter.Text,
                HeaderRight.Text,
                FooterLeft.Text,
                FooterCenter.Text,
                FooterRight.Text,
                (double)(FontSizeInput.Value ?? 10m),
                "#333333",
                _fileName,
                string.IsNullOrWhiteSpace(PagesInput.Text) ? null : PageRange.Parse(PagesInput.Text, _pageCount));

            if (options.IsEmpty)
            {
                ShowError(Loc.T("Bitte mindestens ein Feld ausfüllen."));
                return;
            }

            // Replace is true only when the checkbox is both shown and ticked.
            Close(new PageMarkResult<HeaderFooterOptions>(options, ReplaceInput.IsVisible && ReplaceInput.IsChecked == true));
        }
        catch (FormatException ex)
        {
            ShowError(ex.Message);
        }
    }
}
