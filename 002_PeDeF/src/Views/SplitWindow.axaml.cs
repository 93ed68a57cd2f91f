/*
 * Dialog that asks how to split a document with a known page count, and closes with a list of page
 * groups, or null on cancel. OK either parses semicolon-separated ranges or cuts the pages into
 * fixed-size groups. A format error is shown in the dialog instead of closing it.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using PeDeF.Core;
using System;

namespace PeDeF.Views;

public partial class SplitWindow : Window
{
    private readonly int _pageCount;

    /// <summary>
    /// Falls back to a one-page document.
    /// </summary>
    public SplitWindow()
        : this(1) { }
    public SplitWindow(int pageCount)
    {
        InitializeComponent();
        _pageCount = pageCount;
        InfoText.Text = Loc.F($"Das Dokument hat {pageCount} Seiten.");
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close(null);

    private void OnOk(object sender, RoutedEventArgs e)
    {
        try
        {
            IReadOnlyList<IReadOnlyList<int>> groups;
            if (ByRanges.IsChecked == true)
            {
                // Empty parts and surrounding spaces are dropped, so "1-3; ;4-6" yields two
                // groups.
                groups = (RangesInput.Text ?? string.Empty)
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(part => (IReadOnlyList<int>)PageRange.Parse(part, _pageCount))
                    .ToList();
                if (groups.Count == 0)
                    throw new System.FormatException(Loc.T("Bitte mindestens einen Bereich angeben, z. B. 1-3; 4-6."));
            }
            else
            {
                // Without the every-N option, or with an empty count, each page becomes its own
                // group.
                int each = EveryN.IsChecked == true ? (int)(CountInput.Value ?? 1) : 1;
                // Indices run from zero, so 7 pages with a count of 3 give [0,1,2], [3,4,5], [6].
                // Math.Max keeps the group size at least 1.
                groups = Enumerable.Range(0, _pageCount).Chunk(Math.Max(1, each)).Select(chunk => (IReadOnlyList<int>)chunk).ToList();
            }
            Close(groups);
        }
        catch (System.FormatException ex)
        {
            // The dialog stays open so the input can be corrected.
            ErrorText.Text = ex.Message;
            ErrorText.IsVisible = true;
        }
    }
}
