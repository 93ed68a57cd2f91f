/*
 * Shows a modal dialog built from PdfDetails: four metadata text boxes, editable only when the
 * caller allows it, and a grid of read-only detail rows added in code. Most text taken from the
 * document goes through Clean, which drops invisible or layout-breaking characters and caps the
 * length. Sanitize also shows a dash when nothing is left. On save, the dialog closes with a new
 * PdfDescription only if a trimmed field differs from the cleaned original, and otherwise with
 * null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.Core;

namespace PeDeF.Views;

// Modal dialog with the document's metadata (editable when allowed) and its
// technical details.
public partial class DocumentInfoWindow : Window
{
    /// <summary>
    /// The empty default lets OnSave's comparisons work when only the parameterless constructor
    /// ran.
    /// </summary>
    private readonly PdfDescription _original = new(string.Empty, string.Empty, string.Empty, string.Empty);

    public DocumentInfoWindow()
    {
        InitializeComponent();
    }

    public DocumentInfoWindow(string fileName, PdfDetails details, string protection, bool editable)
        : this()
    {
        // The raw values are kept, and OnSave compares against Clean of them. That matches what
        // the text boxes received, so an untouched field counts as unchanged.
        _original = details.Description;
        FileValue.Text = Sanitize(fileName);
        TitleInput.Text = Clean(details.Description.Title);
        AuthorInput.Text = Clean(details.Description.Author);
        SubjectInput.Text = Clean(details.Description.Subject);
        KeywordsInput.Text = Clean(details.Description.Keywords);
        TitleInput.IsEnabled = AuthorInput.IsEnabled = SubjectInput.IsEnabled = KeywordsInput.IsEnabled = editable;
        SaveButton.IsVisible = editable;

        AddDetail(Loc.T("Seiten"), details.PageCount.ToString(CultureInfo.CurrentCulture));
        // Points become millimetres (72 pt per inch, 25.4 mm per inch), so 595 × 842 pt shows as
        // 210 × 297 mm.
        AddDetail("Format", Loc.F($"{details.FirstPageWidthPt / 72 * 25.4:0} × {details.FirstPageHeightPt / 72 * 25.4:0} mm (Seite 1)"));
        AddDetail(Loc.T("Erstellt"), Date(details.Created));
        AddDetail(Loc.T("Geändert"), Date(details.Modified));
        AddDetail(Loc.T("Erstellt mit"), Sanitize(details.Creator));
        AddDetail(Loc.T("PDF-Erzeuger"), Sanitize(details.Producer));
        AddDetail(Loc.T("PDF-Version"), details.PdfVersion);
        AddDetail(Loc.T("Schriften"), details.Fonts.Count == 0 ? "—" : Sanitize(string.Join(", ", details.Fonts)));
        AddDetail(Loc.T("Schutz"), protection);
    }

    /// <summary>
    /// Dates are converted to local time before formatting. A missing date shows a dash.
    /// </summary>
    private static string Date(DateTime? value) => value?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture) ?? "—";

    private void AddDetail(string label, string value)
    {
        // The current row count is the index of the row about to be added, so each call appends
        // one row: the label in column 0 and the value in column 1.
        var row = DetailsGrid.RowDefinitions.Count; // rows are auto-sized, one per detail
        DetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var name = new TextBlock { Text = label };
        // A dynamic resource binding lets the label colour follow theme changes.
        name[!TextBlock.ForegroundProperty] = new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextMutedBrush");
        var text = new TextBlock
        {
            Text = value,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxLines = 4,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        Grid.SetRow(name, row);
        Grid.SetRow(text, row);
        Grid.SetColumn(text, 1);
        DetailsGrid.Children.Add(name);
        DetailsGrid.Children.Add(text);
    }

    // Line and paragraph separators, control, format, surrogate and private-use
    // characters are dropped, and the length is capped.
    private static string Clean(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var rune in value.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            if (category is not (UnicodeCategory.Control or UnicodeCategory.Surrogate or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator))
            {
                builder.Append(rune.ToString());
                // The cap is checked after appending, and a rune can be two chars, so the text may
                // reach 257 chars before trimming.
                if (builder.Length >= MaxMetadataLength) break;
            }
        }
        return builder.ToString().Trim();
    }

    private static string Sanitize(string value) => string.IsNullOrEmpty(Clean(value)) ? "—" : Clean(value);

    private const int MaxMetadataLength = 256;

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var description = new PdfDescription(
            TitleInput.Text ?? string.Empty,
            AuthorInput.Text ?? string.Empty,
            SubjectInput.Text ?? string.Empty,
            KeywordsInput.Text ?? string.Empty);
        // Trimming the input mirrors Clean's final Trim, so added surrounding spaces alone do not
        // count as a change.
        var changed = description.Title.Trim() != Clean(_original.Title)
            || description.Author.Trim() != Clean(_original.Author)
            || description.Subject.Trim() != Clean(_original.Subject)
            || description.Keywords.Trim() != Clean(_original.Keywords);
        // The result goes to whoever awaited the dialog. Null means there is nothing to write.
        Close(changed ? description : null);
    }
}
