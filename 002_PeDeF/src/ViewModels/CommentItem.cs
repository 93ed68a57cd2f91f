/*
 * Wraps a core comment record for the comments panel and adds a selection flag and a delete-check
 * flag for the views to bind. Every display value is computed on each read. The type label comes
 * from the app's own shape kind when one exists, and otherwise from the record's subtype string.
 * Title and Meta build on that label and on the record's fields, and Bounds gives the jump target
 * in page coordinates.
 */
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using PeDeF.Core;

namespace PeDeF.ViewModels;

/// <summary>Ein Kommentar fürs Kommentare-Panel: Core-Datensatz + Auswahl-Zustand und Sprung-Ziel (Bounds).</summary>
public partial class CommentItem : ObservableObject
{
    public CommentInfo Info { get; }
    [ObservableProperty] public partial bool IsSelected { get; set; }
    /// <summary>Haken: die Zeile zum Löschen vormerken.</summary>
    [ObservableProperty] public partial bool IsChecked { get; set; }
    /// <summary>
    /// PageIndex is zero-based, so index 0 shows as page 1.
    /// </summary>
    public int PageNumber => Info.PageIndex + 1;

    /// <summary>Sprung-Ziel in Seitenkoordinaten.</summary>
    public Rect Bounds => new(Info.X, Info.Y, Info.Width, Info.Height);

    /// <summary>★-Eintrag (von dieser App editierbar/löschbar).</summary>
    public bool IsOwn => Info.Shape is not null;

    /// <summary>
    /// A null Shape makes the outer switch take its default arm, which maps the PDF subtype
    /// instead. A subtype not listed is shown unchanged, so "Polygon" stays "Polygon".
    /// </summary>
    public string TypeLabel => Info.Shape?.Kind switch
    {
        AnnotationKind.Ink => Loc.T("Freihand"),
        AnnotationKind.Highlight => "Marker",
        AnnotationKind.Rectangle => Loc.T("Rechteck"),
        AnnotationKind.Ellipse => "Ellipse",
        AnnotationKind.Line => Loc.T("Linie"),
        AnnotationKind.Arrow => Loc.T("Pfeil"),
        AnnotationKind.Text => "Text",
        AnnotationKind.TextBox => Loc.T("Textfeld"),
        AnnotationKind.Note => Loc.T("Notiz"),
        AnnotationKind.Underline => Loc.T("Unterstreichung"),
        AnnotationKind.Strikethrough => Loc.T(""),
        AnnotationKind.AreaHighlight => Loc.T("Hervorhebung"),
        AnnotationKind.Stamp => Loc.T("Stempel"),
        AnnotationKind.Image => Loc.T("Bild"),
        AnnotationKind.Symbol => Loc.T("Formularsymbol"),
        _ => Info.Subtype switch
        {
            "Highlight" => Loc.T("Hervorhebung"),
            "Underline" => Loc.T("Unterstreichung"),
            "StrikeOut" => Loc.T(""),
            "Squiggly" => Loc.T("Wellenlinie"),
            "Ink" => Loc.T("Freihand"),
            "Square" => Loc.T("Rechteck"),
            "Circle" => "Ellipse",
            "Line" => Loc.T("Linie"),
            "FreeText" => "Text",
            "Text" => Loc.T("Notiz"),
            "Stamp" => Loc.T("Stempel"),
            "FileAttachment" => Loc.T("Dateianhang"),
            var s => s
        }
    };

    public string Title => Loc.F($"{TypeLabel} · Seite {PageNumber}");
    /// <summary>
    /// A null or empty author and a missing date are left out, so no stray separator appears. When
    /// both are missing, Meta is an empty string.
    /// </summary>
    public string Meta => string.Join(" · ",
        new[] { Info.Author, Info.Modified?.ToString("dd.MM.yyyy HH:mm") }.Where(s => !string.IsNullOrEmpty(s)));
    public bool HasContents => !string.IsNullOrWhiteSpace(Info.Contents);

    public CommentItem(CommentInfo info) => Info = info;
}
