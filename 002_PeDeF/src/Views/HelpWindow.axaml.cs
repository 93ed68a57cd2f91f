/*
 * Shows the program's help as a window whose guide section is built in code rather than in markup.
 * A static table pairs chapter headings with bullet texts, and each text goes through Loc.T.
 * Because that happens in a static field initializer, the translation runs once, the first time
 * the class is used, and every later window reuses those strings. The constructor walks the table
 * and adds one heading block and then one wrapping block per bullet to the Guide container. A
 * separate handler closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PeDeF.Core;

namespace PeDeF.Views
{
    public partial class HelpWindow : Window
    {
        // Inhalt als Kapitelüberschrift → Stichpunkte; Texte werden beim Laden
        // in die im Programm gewählte Sprache übersetzt.
        private static readonly (string Chapter, string[] Items)[] Chapters =
        {
            (Loc.T("Öffnen und Speichern"), new[]
            {
                Loc.T("PDF per „Datei öffnen“, Strg+O oder durch Hineinziehen ins Fenster öffnen. Jedes Dokument bekommt eine eigene Registerkarte."),
                Loc.T("Strg+S speichert, Strg+Umschalt+S speichert unter neuem Namen. Strg+Z macht den letzten Schritt rückgängig."),
                Loc.T("Word-, Excel- und PowerPoint-Dateien sowie Bilder lassen sich über „Werkzeuge → Konvertieren“ in ein PDF umwandeln (für Office-Dateien wird LibreOffice gebraucht).")
            }),
            (Loc.T("Ansicht"), new[]
            {
                Loc.T("Zoom mit Strg+Mausrad oder über die Leiste unten. „1:1“ zeigt die tatsächliche Größe."),
                Loc.T("Einzeln, Doppelseite oder fortlaufend; F5 startet die Präsentation, F11 das Vollbild."),
                Loc.T("Links: Lesezeichen, Seitenvorschau, Kommentare, Anhänge und digitale Signaturen.")
            }),
            (Loc.T("Kommentieren"), new[]
            {
                Loc.T("Text markieren, unterstreichen oder durchstreichen: Werkzeug wählen und über den Text ziehen."),
                Loc.T("Formen, Pfeile, Freihand, Textfelder, Notizen und Stempel: Werkzeug wählen und auf die Seite zeichnen oder klicken."),
                Loc.T("Ein Kommentar lässt sich anklicken, verschieben, an den Ecken skalieren und mit Entf löschen. Doppelklick ändert den Text.")
            }),
            (Loc.T("Bearbeiten"), new[]
            {
                Loc.T("„Text bearbeiten“: auf eine Zeile klicken und den neuen Text eingeben."),
                Loc.T("Bilder, Verweise, Anhänge, Wasserzeichen, Seitenzahlen sowie Kopf- und Fußzeilen einfügen. Wasserzeichen, Seitenzahlen und Kopf-/Fußzeilen lassen sich später wieder entfernen.")
            }),
            (Loc.T("Ausfüllen und Signieren"), new[]
            {
                Loc.T("Formularfelder direkt auf der Seite anklicken und ausfüllen. Für Formulare ohne Felder gibt es Haken, Kreuz, Punkt, Strich und Kästchen zum Aufsetzen."),
                Loc.T("Unterschrift zeichnen, tippen oder als Bild laden; gespeicherte Unterschriften stehen beim nächsten Mal bereit."),
                Loc.T("Digital signieren mit einer digitalen ID (Zertifikat): „Schützen → Mit Zertifikat signieren“. Eine eigene ID lässt sich unter „Digitale IDs“ erstellen.")
            }),
            (Loc.T("Seiten"), new[]
            {
                Loc.T("Der Reiter „Seite“ zeigt alle Seiten als Übersicht: anklicken zum Auswählen, ziehen zum Umsortieren, Dateien hineinziehen zum Einfügen."),
                Loc.T("Seiten extrahieren, löschen, drehen, zuschneiden, auf ein Format bringen; leere Seiten, PDFs, Bilder, Office-Dokumente oder Scans einfügen."),
                Loc.T("Seitenangaben: „1-3, 5“, „8-“ (ab Seite 8), „ungerade“, „gerade“ oder „alle“.")
            }),
            (Loc.T("Schützen"), new[]
            {
                Loc.T("Passwort zum Öffnen und/oder Berechtigungspasswort mit erlaubten Aktionen (Drucken, Kopieren, Ändern). Verschlüsselt wird mit AES-256."),
                Loc.T("„Schwärzen“ entfernt den markierten Inhalt endgültig aus der Datei – nicht nur optisch."),
                Loc.T("„Signaturen prüfen“ zeigt, ob eine signierte Datei seit dem Signieren verändert wurde.")
            }),
            (Loc.T("Werkzeuge"), new[]
            {
                Loc.T("Umwandeln nach Word, Excel, PowerPoint, Bild, Text, HTML, RTF und XML; mehrere Dateien auf einmal über „Stapel“."),
                Loc.T("Komprimieren in drei Stufen, PDFs zusammenführen oder teilen, Texterkennung (OCR) für Scans, Vorlesen.")
            }),
            (Loc.T("Datenschutz"), new[]
            {
                Loc.T("PeDeF arbeitet vollständig auf diesem Computer. Es werden keine Dokumente, Nutzungsdaten oder sonstigen Angaben übertragen; das Programm baut keine Internetverbindung auf.")
            })
        };

        public HelpWindow()
        {
            // This has to come first: it loads the markup and assigns Guide, which the loop below
            // adds to, so nothing can be added to Guide before this call.
            InitializeComponent();
            // Chapters are added in array order, so the order of the table is the order shown on
            // screen. A chapter with an empty Items array would still get its heading, just with
            // no bullets under it.
            foreach (var (Chapter, Items) in Chapters)
            {
                // Heading block: larger semi-bold text. Thickness(0, 12, 0, 2) puts 12 units above
                // it to set it apart from the previous chapter's bullets and 2 units below it,
                // keeping it close to its own bullets.
                Guide.Children.Add(new TextBlock
                {
                    Text = Chapter,
                    FontSize = 16,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 12, 0, 2)
                });
                // Each bullet gets a bullet sign and two spaces in front and wraps to the
                // available width. For example, the privacy chapter has a single item, so it
                // produces one heading and one bullet block.
                foreach (string item in Items)
                    Guide.Children.Add(new TextBlock { Text = "•  " + item, TextWrapping = TextWrapping.Wrap });
            }
        }

        /// <summary>
        /// Closes this window when raised. The RoutedEventArgs signature fits Avalonia routed
        /// events such as a button's Click.
        /// </summary>
        private void OnClose(object? sender, RoutedEventArgs e) => Close();
    }
}
