/*
 * Collects page-numbering settings in a dialog and closes with a result that describes them. The
 * constructor fills three combo boxes from static tables of display labels, and OnOk maps each
 * selected index back to the paired template, number style or position. The dialog closes with one
 * of three results: the options with a replace flag, a result with null options and the remove
 * flag set, or null on cancel. If the page-range text fails to parse, the window stays open and
 * shows the error.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.Core;
using PeDeF.Localization;

namespace PeDeF.Views;

/// <summary>Dialog zur Seitennummerierung: Format, Beginn, Schrift, Position und Seiten.</summary>
public partial class PageNumberWindow : Window
{
    private readonly int _pageCount;

    /// <summary>
    /// Each entry pairs a list label with its format template; the labels show {0} filled with 1
    /// and {1} with 5.
    /// </summary>
    private static readonly (string Format, string Template)[] Formats =
    [
        ("1", "{0}"),
        ("1 / 5", "{0} / {1}"),
        (Loc.T("Seite 1"), Loc.T("Seite {0}")),
        (Loc.T("Seite 1 von 5"), Loc.T("Seite {0} von {1}")),
        ("- 1 -", "- {0} -"),
    ];

    private static readonly (string Name, PageNumberStyle Style)[] NumberStyles =
    [
        ("1, 2, 3", PageNumberStyle.Arabic),
        ("i, ii, iii", PageNumberStyle.RomanLower),
        ("I, II, III", PageNumberStyle.RomanUpper),
        ("a, b, c", PageNumberStyle.LetterLower),
        ("A, B, C", PageNumberStyle.LetterUpper),
    ];

    private static readonly (string Name, StampPosition Position)[] Positions =
    [
        (Loc.T("Unten Mitte"), StampPosition.BottomCenter),
        (Loc.T("Unten rechts"), StampPosition.BottomRight),
        (Loc.T("Unten links"), StampPosition.BottomLeft),
        (Loc.T("Oben Mitte"), StampPosition.TopCenter),
        (Loc.T("Oben rechts"), StampPosition.TopRight),
        (Loc.T("Oben links"), StampPosition.TopLeft),
    ];

    /// <summary>
    /// Falls back to a one-page document with no existing numbers, so the replace and remove
    /// controls stay hidden.
    /// </summary>
    public PageNumberWindow() : this(1, false) { }

    public PageNumberWindow(int pageCount, bool hasExisting)
    {
        InitializeComponent();
        _pageCount = pageCount;

        FormatInput.ItemsSource = Array.ConvertAll(Formats, f => f.Format);
        FormatInput.SelectedIndex = 1; // "1 / 5"

        StyleInput.ItemsSource = Array.ConvertAll(NumberStyles, s => s.Name);
        StyleInput.SelectedIndex = 0;

        PositionInput.ItemsSource = Array.ConvertAll(Positions, p => p.Name);
        PositionInput.SelectedIndex = 0; // Unten Mitte

        // OnOk reads the replace checkbox only while it is visible, so a hidden, checked box never
        // requests replacement.
        ReplaceInput.IsVisible = RemoveButton.IsVisible = hasExisting;
    }

    /// <summary>Löst nur das Entfernen vorhandener Seitenzahlen aus.</summary>
    private void OnRemove(object? sender, RoutedEventArgs e)
        => Close(new PageMarkResult<PageNumberOptions>(null, RemoveExisting: true));

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A SelectedIndex of -1 is clamped to the first entry. An empty spinner falls back to
            // a start of 1 and a size of 11. Blank page text yields null rather than a parsed
            // range.
            var options = new PageNumberOptions(
                Formats[Math.Max(0, FormatInput.SelectedIndex)].Template,
                Positions[Math.Max(0, PositionInput.SelectedIndex)].Position,
                NumberStyles[Math.Max(0, StyleInput.SelectedIndex)].Style,
                (int)(StartInput.Value ?? 1),
                (double)(FontSizeInput.Value ?? 11),
                "#333333",
                Pages: string.IsNullOrWhiteSpace(PagesInput.Text)
                    ? null
                    : PageRange.Parse(PagesInput.Text, _pageCount));
            Close(new PageMarkResult<PageNumberOptions>(
                options,
                ReplaceInput.IsVisible && ReplaceInput.IsChecked == true));
        }
        catch (FormatException ex)
        {
            // Only FormatException is caught here, so the user can correct the page text and press
            // OK again.
            ErrorText.Text = ex.Message;
            ErrorText.IsVisible = true;
        }
    }
}
