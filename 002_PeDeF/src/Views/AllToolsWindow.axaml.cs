/*
 * Builds a modal tool picker from a static table of sections, each holding tool captions paired
 * with string tags. The constructor creates one heading and one wrap panel of tile buttons per
 * section. Clicking a tile closes the window with that tile's tag as the dialog result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PeDeF.Core;

namespace PeDeF.Views;

/// <summary>
/// Modales Fenster: listet ALLE Werkzeuge. Gibt beim Schließen die gewählte
/// Werkzeug-Kachel zurück (z.B. "delete", "merge"). Null = nur geschlossen.
/// </summary>
public partial class AllToolsWindow : Window
{
    /// <summary>
    /// Each entry pairs a section caption with its tiles, and each tile pairs a display caption
    /// with the tag it returns. Because the field is static, these Loc.T calls run once, when the
    /// type is first used.
    /// </summary>
    private static readonly (string Section, (string View, string Tag)[] Items)[] Groups =
    [
        (Loc.T("Seiten"), new[]
        {
            (Loc.T("Drehen"), "rotate"), (Loc.T("Löschen"), "delete"), (Loc.T("Extrahieren"), "extract"),
            (Loc.T("Leere Seite einfügen"), "insertblank"), (Loc.T("Aus PDF einfügen"), "insertpdf"),
            (Loc.T("Zuschneiden"), "crop"), (Loc.T("Größe vereinheitlichen"), "resize"),
            (Loc.T("Zusammenführen"), "merge"), (Loc.T("Aufteilen"), "split"),
        }),
        (Loc.T("Bearbeiten"), new[]
        {
            (Loc.T("Annotieren"), "annotate"), (Loc.T("Bild einfügen"), "image"),
            (Loc.T("Signieren"), "signature"), (Loc.T("Formular ausfüllen"), "form"),
            (Loc.T("Wasserzeichen"), "watermark"), (Loc.T("Seitenzahlen"), "pagenumbers"),
            (Loc.T("Kopf-/Fußzeile"), "headerfooter"), (Loc.T("Stempel"), "stamp"),
            (Loc.T("Datei anhängen"), "attach"), (Loc.T("Verweis (Link)"), "link"),
        }),
        (Loc.T("Konvertieren"), new[]
        {
            (Loc.T("Nach Word"), "word"), (Loc.T("Nach Excel"), "excel"), (Loc.T("Nach PowerPoint"), "ppt"),
            (Loc.T("Nach Bilder (PNG)"), "images"), (Loc.T("Nach Text"), "text"), (Loc.T("Nach HTML"), "html"),
            (Loc.T("Bilder nach PDF"), "imagestopdf"), (Loc.T("Office-Datei öffnen"), "openoffice"),
            (Loc.T("Komprimieren"), "compress"), (Loc.T("Durchsuchbar (OCR)"), "ocr"),
        }),
        (Loc.T("Schutz"), new[]
        {
            (Loc.T("Verschlüsseln"), "encrypt"), (Loc.T("Passwort entfernen"), "removepassword"),
            (Loc.T("Schwärzen"), "redact"), (Loc.T("Digital signieren"), "certsign"),
        }),
        (Loc.T("Ansicht & mehr"), new[]
        {
            (Loc.T("Drucken"), "print"), (Loc.T("Vorlesen"), "readaloud"),
            (Loc.T("Suchen"), "search"), (Loc.T("Infos"), "info"),
        }),
    ];

    /// <summary>
    /// Chains to the main constructor with hasDocument set to true.
    /// </summary>
    public AllToolsWindow() : this(hasDocument: true) { }

    public AllToolsWindow(bool hasDocument)
    {
        // Must run before SectionsPanel is touched, because the named controls are only set up by
        // loading the markup.
        InitializeComponent();

        foreach (var group in Groups)
        {
            SectionsPanel.Children.Add(new TextBlock
            {
                Text = group.Section, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Margin = new Avalonia.Thickness(0, 0, 0, 2),
            });

            var wrap = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            // Tiles appear in array order within each section's wrap panel.
            foreach (var (view, tag) in group.Items)
            {
                // The tag travels with the button so that OnToolClick can read it back without a
                // separate lookup.
                var btn = new Button { Classes = { "tooltile" }, Content = view, Tag = tag };
                btn.Click += OnToolClick;
                wrap.Children.Add(btn);
            }
            SectionsPanel.Children.Add(wrap);
        }
    }

    private void OnToolClick(object? sender, RoutedEventArgs e)
    {
        // Only a Button with a string Tag closes the window, so clicking "Löschen" returns
        // "delete". Any other sender is ignored and the window stays open.
        if (sender is Button { Tag: string view })
            Close(view);
    }

    /// <summary>
    /// Closes with a null result, the same outcome as when no tile was chosen.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close(null);
}
