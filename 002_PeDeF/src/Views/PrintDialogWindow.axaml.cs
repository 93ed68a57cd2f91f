/*
 * Collects print settings for one document, shows a scaled preview of the resulting sheets, and
 * closes with a PrintOptions value, or with null on cancel. The constructor fills every choice box
 * and then calls LoadPrinter, which fetches the chosen printer's paper sizes and duplex support
 * through the two supplied functions. Every control change ends in Refresh. Refresh runs Read to
 * build options from the controls, shows any error, and draws either one sheet of the normal
 * layout or the poster grid into the Preview canvas. Read calls Pages, and turns the
 * FormatException that Pages throws into the error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PeDeF.Core;
using PeDeF.Printing;

namespace PeDeF.Views;

/// The dialog; <paramref name="paperSizes"/> yields the inputs of one printer,
/// <paramref name="canDuplex"/> tells whether it supports duplex.
public partial class PrintDialogWindow : Window
{
    private readonly PrintSource? _source;
    /// <summary>
    /// These defaults return no papers and no duplex and stay in place under the parameterless
    /// constructor, which also leaves _source null so that Pages and Refresh do nothing.
    /// </summary>
    private readonly Func<string, IReadOnlyList<(string Name, int Width, int Height)>> _paperSizes = _ => Array.Empty<(string, int, int)>();
    private readonly Func<string, bool> _canDuplex = _ => false;
    private IReadOnlyList<(string Name, int Width, int Height)> _papers = Array.Empty<(string, int, int)>();
    /// <summary>
    /// Index of the previewed sheet; the arrow handlers change it without bounds and Refresh clamps
    /// it into range.
    /// </summary>
    private int _sheet;
    /// <summary>
    /// Stays false until the constructor has filled all boxes, so selection events raised during
    /// setup make LoadPrinter and Refresh return early.
    /// </summary>
    private bool _ready;

    // Sheet counts and folding options offered in the per-sheet box, in the same order.
    private static readonly (string Label, int PerSheet, bool Booklet, bool Poster)[] SheetChoices =
    {
        ("1", 1, false, false),
        ("2", 2, false, false),
        ("4", 4, false, false),
        ("6", 6, false, false),
        ("9", 9, false, false),
        ("16", 16, false, false),
        (Loc.T("Broschüre (falzen)"), 2, true, false),
        (Loc.T("Poster (eine Seite auf mehrere Blätter)"), 1, false, true),
    };

    public PrintDialogWindow() => InitializeComponent();

    public PrintDialogWindow(IReadOnlyList<string> printers, string? defaultPrinter,
        PrintSource source,
        Func<string, IReadOnlyList<(string Name, int Width, int Height)>> paperSizes,
        Func<string, bool> canDuplex)
    {
        InitializeComponent();
        _source = source;
        _paperSizes = paperSizes;
        _canDuplex = canDuplex;

        // CurrentPage is zero-based, so the label adds one. The selected-pages entry is appended
        // only when there is a selection, so index 3 in Pages can only be chosen then.
        var rangeChoices = new List<string> { Loc.T("Alle Seiten"), Loc.F($"Aktuelle Seite ({source.CurrentPage + 1})"), Loc.T("Seitenbereich") };
        if (source.Selected.Count > 0)
        {
            rangeChoices.Add(Loc.F($"Ausgewählte Seiten ({PageRange.Format(source.Selected)})"));
        }
        RangeKind.ItemsSource = rangeChoices;
        RangeKind.SelectedIndex = 0;
        SubsetInput.ItemsSource = new[] { Loc.T("Alle Seiten im Bereich"), Loc.T("Nur ungerade Seiten"), Loc.T("Nur gerade Seiten") };
        SubsetInput.SelectedIndex = 0;
        OrientationBox.ItemsSource = new[] { Loc.T("Automatisch"), Loc.T("Hochformat"), Loc.T("Querformat") };
        OrientationBox.SelectedIndex = 0;
        ScalingBox.ItemsSource = new[] { Loc.T("An Seite anpassen"), Loc.T("Tatsächliche Größe"), Loc.T("Eigene Skalierung (%)") };
        ScalingBox.SelectedIndex = 0;
        // Box items follow the SheetChoices order, so a selected index maps straight back to its
        // tuple in Read and Refresh.
        PerSheetBox.ItemsSource = Array.ConvertAll(SheetChoices, c => c.Label);
        PerSheetBox.SelectedIndex = 0;
        PrinterBox.ItemsSource = printers;
        // The default printer is used only if it is listed, otherwise the first printer; with no
        // printers the box is null and Read reports that a printer must be chosen.
        PrinterBox.SelectedItem = defaultPrinter != null && printers.Contains(defaultPrinter) ? defaultPrinter
            : printers.Count > 0 ? printers[0] : null;
        _ready = true;
        LoadPrinter();
    }

    /// Paper sizes and duplex support follow the chosen printer.
    private void OnPrinterChanged(object? sender, SelectionChangedEventArgs e) => LoadPrinter();

    private void LoadPrinter()
    {
        if (!_ready || PrinterBox.SelectedItem is not string printer)
        {
            return;
        }
        _papers = _paperSizes(printer);
        PaperBox.ItemsSource = _papers.Select(p => p.Name).ToList();
        // With no paper sizes the box has no selection, and Refresh falls back to its built-in
        // sheet size.
        PaperBox.SelectedIndex = _papers.Count > 0 ? 0 : -1;
        var duplex = _canDuplex(printer);
        DuplexInput.IsEnabled = ShortEdgeInput.IsEnabled = duplex;
        // Unchecking the box when duplex is unsupported makes Read produce one-sided options
        // instead of keeping a checked state that cannot be changed.
        if (!duplex)
        {
            DuplexInput.IsChecked = false;
        }
        Refresh();
    }

    private void OnChanged(object? sender, SelectionChangedEventArgs e) => Refresh();

    private void OnTextChanged(object? sender, TextChangedEventArgs e) => Refresh();

    private void OnValueChanged(object? sender, NumericUpDownValueChangedEventArgs e) => Refresh();

    private void OnChecked(object? sender, RoutedEventArgs e) => Refresh();

    private IReadOnlyList<int> Pages()
    {
        if (_source == null)
        {
            return Array.Empty<int>();
        }
        int count = _source.PageSizes.Count;
        // Indices are zero-based. Choice 2 parses the typed range against the page count.
        IEnumerable<int> chosen = RangeKind.SelectedIndex switch
        {
            1 => new[] { _source.CurrentPage },
            2 => PageRange.Parse(RangeInput.Text, count),
            3 => _source.Selected,
            _ => Enumerable.Range(0, count),
        };
        // Because indices start at zero, odd page numbers sit at even indices: from indices 0 to
        // 3, "odd" keeps 0 and 2, which are pages 1 and 3.
        chosen = SubsetInput.SelectedIndex switch
        {
            1 => chosen.Where(i => i % 2 == 0),
            2 => chosen.Where(i => i % 2 == 1),
            _ => chosen,
        };
        var pages = chosen.ToList();
        // An empty result is thrown as FormatException so that Read shows it the same way as a
        // range parse error.
        if (pages.Count == 0)
        {
            throw new FormatException(Loc.T("Diese Auswahl trifft keine Seite."));
        }
        return pages;
    }

    private PrintOptions? Read(out string? error)
    {
        error = null;
        if (PrinterBox.SelectedItem is not string printer)
        {
            error = Loc.T("Bitte einen Drucker wählen.");
            return null;
        }
        try
        {
            // Math.Max maps an index of -1, when nothing is selected, to the first choice.
            var choice = SheetChoices[Math.Max(0, PerSheetBox.SelectedIndex)];
            // The orientation and scaling boxes are cast by index, so their item order must stay
            // aligned with the PrintOrientation and PrintScaling values. PaperBox yields null when
            // no paper is listed.
            return new PrintOptions(
                printer, Pages(), (int)(CopiesInput.Value ?? 1), CollateInput.IsChecked == true,
                ReverseInput.IsChecked == true, GrayInput.IsChecked == true,
                DuplexInput.IsChecked != true ? PrintSides.OneSided
                    : ShortEdgeInput.IsChecked == true ? PrintSides.ShortEdge : PrintSides.LongEdge,
                (PrintOrientation)Math.Max(0, OrientationBox.SelectedIndex),
                PaperBox.SelectedItem as string,
                // The poster scales the page and tiles it, whatever the scaling box says.
                choice.Poster ? PrintScaling.Custom : (PrintScaling)Math.Max(0, ScalingBox.SelectedIndex),
                (double)(ScaleInput.Value ?? 100),
                choice.PerSheet, choice.Booklet, CommentsInput.IsChecked == true, choice.Poster);
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return null;
        }
    }

    private void Refresh()
    {
        if (!_ready || _source == null)
        {
            return;
        }
        // The range text box is shown only for the page-range choice.
        RangeInput.IsVisible = RangeKind.SelectedIndex == 2;
        var choice = SheetChoices[Math.Max(0, PerSheetBox.SelectedIndex)];
        ScalingBox.IsEnabled = !choice.Poster;
        ScaleInput.IsVisible = choice.Poster || ScalingBox.SelectedIndex == 2;
        // Entering poster mode with a scale below 110 percent raises it to 200, so the poster
        // starts out enlarged.
        if (choice.Poster && (ScaleInput.Value ?? 100) < 110)
        {
            ScaleInput.Value = 200;
        }
        var options = Read(out var error);
        ErrorText.Text = error;
        ErrorText.IsVisible = error != null;

        // The canvas is rebuilt from scratch on each refresh, including when the options are
        // invalid.
        Preview.Children.Clear();
        if (options == null)
        {
            SheetLabel.Text = string.Empty;
            return;
        }
        double paperW, paperH;
        // Uses a fixed 827 by 1169 sheet when no valid paper is selected.
        if (PaperBox.SelectedIndex >= 0 && PaperBox.SelectedIndex < _papers.Count)
        {
            (_, paperW, paperH) = _papers[PaperBox.SelectedIndex];
        }
        else
        {
            (paperW, paperH) = (827, 1169);
        }
        if (options.Poster)
        {
            ShowPoster(options, paperW, paperH);
            return;
        }
        var sheets = SheetLayout.Sheets(options);
        // The previous and next handlers only step the counter. Clamping here keeps it inside the
        // sheet list; for example, 5 drops to 2 when only three sheets exist.
        _sheet = Math.Clamp(_sheet, 0, sheets.Count - 1);
        var positions = sheets[_sheet];
        SheetLabel.Text = Loc.F($"Blattseite {_sheet + 1} von {sheets.Count}");

        // Landscape pages preview landscape as well.
        var firstPage = positions.FirstOrDefault(p => p != -1, -1);
        // Slots holding -1 are empty. The first filled slot decides the orientation, and a sheet
        // with no pages uses a 1 by 1.4 ratio.
        var (w0, h0) = firstPage == -1 ? (1.0, 1.4) : _source.PageSizes[firstPage];
        if (SheetLayout.Landscape(options, w0, h0))
        {
            (paperW, paperH) = (paperH, paperW);
        }
        const double PreviewW = 280, PreviewH = 370;
        // The sheet is scaled to fit 280 by 370 and centred. For 827 by 1169 the scale is
        // min(0.339, 0.317) = 0.317, which gives a width of about 262 and a left offset of about
        // 9.
        var scale = Math.Min(PreviewW / paperW, PreviewH / paperH);
        var originX = (PreviewW - paperW * scale) / 2;
        var originY = (PreviewH - paperH * scale) / 2;
        var sheetRect = new Border
        {
            Background = Brushes.White, Width = paperW * scale, Height = paperH * scale,
            BoxShadow = BoxShadows.Parse("0 1 6 0 #33000000"),
        };
        Canvas.SetLeft(sheetRect, originX);
        Canvas.SetTop(sheetRect, originY);
        Preview.Children.Add(sheetRect);

        // A 25-unit margin on every side forms the area in which pages are placed.
        var area = new SheetRect(25, 25, paperW - 50, paperH - 50);
        for (int i = 0; i < positions.Count; i++)
        {
            if (positions[i] == -1)
            {
                continue;
            }
            var (w, h) = _source.PageSizes[positions[i]];
            // Place returns a rectangle in paper units, which is scaled and offset by the sheet
            // origin just like the sheet border.
            var target = SheetLayout.Place(options, area, i, w, h, 100.0 / 72);
            var image = new Image
            {
                Source = _source.Thumbnails[positions[i]],
                Width = target.Width * scale, Height = target.Height * scale,
                Stretch = Stretch.Fill,
            };
            Canvas.SetLeft(image, originX + target.X * scale);
            Canvas.SetTop(image, originY + target.Y * scale);
            Preview.Children.Add(image);
        }
    }

    /// The poster preview: one sheet of the poster, with the tiles it spans outlined.
    private void ShowPoster(PrintOptions options, double paperW, double paperH)
    {
        // Pages throws rather than return an empty list, so index 0 exists here. Only the first
        // chosen page is drawn, while the label counts sheets for all of them.
        int page = options.Pages[0];
        var (iw, ih) = _source!.PageSizes[page];
        if (SheetLayout.Landscape(options, iw, ih))
        {
            (paperW, paperH) = (paperH, paperW);
        }
        var area = new SheetRect(25, 25, paperW - 50, paperH - 50);
        var (cols, rows) = SheetLayout.PosterGrid(options, area, iw, ih, 100.0 / 72);
        // The total sheet count over all chosen pages.
        var sheets = options.Pages.Sum(p =>
        {
            var (w, h) = _source.PageSizes[p];
            var (c, r) = SheetLayout.PosterGrid(options, area, w, h, 100.0 / 72);
            return c * r;
        });
        SheetLabel.Text = Loc.F($"{cols} × {rows} Blätter je Seite · {sheets} insgesamt");

        const double PreviewW = 280, PreviewH = 370;
        // The scale fits the whole grid of tiles into the preview, not just one sheet.
        var s = Math.Min(PreviewW / (cols * area.Width), PreviewH / (rows * area.Height));
        var originX = (PreviewW - cols * area.Width * s) / 2;
        var originY = (PreviewH - rows * area.Height * s) / 2;
        var first = SheetLayout.PosterPlace(options, area, 0, 0, iw, ih, 100.0 / 72);
        var image = new Image
        {
            Source = _source.Thumbnails[page],
            Width = first.Width * s, Height = first.Height * s, Stretch = Stretch.Fill,
        };
        Canvas.SetLeft(image, originX);
        Canvas.SetTop(image, originY);
        Preview.Children.Add(image);
        // Tiles fill row by row: with 3 columns, tile 4 sits in column 1, row 1.
        for (int tile = 0; tile < cols * rows; tile++)
        {
            var rect = new Border
            {
                Width = area.Width * s, Height = area.Height * s,
                BorderBrush = Brushes.DodgerBlue, BorderThickness = new Thickness(1),
            };
            Canvas.SetLeft(rect, originX + tile % cols * area.Width * s);
            Canvas.SetTop(rect, originY + tile / cols * area.Height * s);
            Preview.Children.Add(rect);
        }
    }

    private void OnPreviousSheet(object? sender, RoutedEventArgs e)
    {
        // Refresh clamps the counter, so a step past either end is undone there.
        _sheet--;
        Refresh();
    }

    private void OnNextSheet(object? sender, RoutedEventArgs e)
    {
        _sheet++;
        Refresh();
    }

    /// <summary>
    /// Closing with null tells the caller that printing was cancelled.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    /// <summary>
    /// Reads the controls again instead of relying on the last preview. On success the options
    /// become the dialog result; on failure the dialog stays open and shows the message.
    /// </summary>
    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        var options = Read(out var error);
        if (options != null)
        {
            Close(options);
            return;
        }
        ErrorText.Text = error;
        ErrorText.IsVisible = true;
    }
}
