/*
 * Asks for a page range plus an all, odd or even subset, and closes with the chosen page numbers
 * as a List<int>, or with null on cancel. OnOk parses the text against the page count stored at
 * construction, then filters by subset. An empty result is treated like a parse error, so the
 * dialog stays open and shows the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PeDeF.Core;

namespace PeDeF.Views;

public partial class PageRangeWindow : Window
{
  private readonly int _pageCount;

  public PageRangeWindow()
          : this(Loc.T("Seiten"), Loc.T("Seiten:"), "OK", 1, null) { }

  public PageRangeWindow(string title, string label, string okButton, int pageCount, string? initial)
  {
    InitializeComponent();
    _pageCount = pageCount;
    Title = title;
    PromptLabel.Text = label;
    OkButton.Content = okButton;
    RangeInput.Text = initial;
    SubsetInput.ItemsSource = new[]
    {
      Loc.T("Alle Seiten im Bereich"),
      Loc.T("Nur ungerade Seiten"),
      Loc.T("Nur gerade Seiten"),
    };
    SubsetInput.SelectedIndex = 0;
    CountLabel.Text = Loc.F($"Das Dokument hat {pageCount} Seiten. Leer = alle.");
    // Focusing and selecting all on open lets typing replace the preset initial text at once.
    Opened += (_, _) =>
    {
      RangeInput.Focus();
      RangeInput.SelectAll();
    };
  }

  void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

  void OnOk(object? sender, RoutedEventArgs e)
  {
    try
    {
      var pages = PageRange.Parse(RangeInput.Text, _pageCount);
      IEnumerable<int> filtered = SubsetInput.SelectedIndex switch
      {
        1 => pages.Where(i => i % 2 == 0),
        2 => pages.Where(i => i % 2 == 1),
        _ => pages,
      };
      var result = filtered.ToList();
      // A valid range can still leave nothing after the odd/even filter, for example a one-page
      // range with the other parity.
      if (result.Count == 0)
      {
        throw new FormatException(Loc.T("Diese Auswahl trifft keine Seite."));
      }

      Close(result);
    }
    catch (FormatException ex)
    {
      // Only FormatException is caught, so the window stays open for correction while other
      // exceptions propagate.
      ErrorText.Text = ex.Message;
      ErrorText.IsVisible = true;
    }
  }
}
