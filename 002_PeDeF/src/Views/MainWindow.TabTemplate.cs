/*
 * Builds in code the template for one entry of the main window's tab strip, along with its
 * context-menu items. Every visible part binds to properties of the entry's data context:
 * IsActiveTab, IsStartTab, TabTitle and TabToolTip. That lets one template serve both the start
 * tab and document tabs. Clicks are routed to handler methods of the same class, and the menu
 * items carry an action key in Tag for the shared OnTabMenuClick handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PeDeF.Localization;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    // ═══════════════════════════════════════════════════════════════════
    //  Tab-Leiste: Vorlage eines Eintrags
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>
    /// Erzeugt einen Eintrag der Tab-Leiste: Symbol für den Start-Tab,
    /// Titel-Schaltfläche, Schließen-Knopf und Kontextmenü.
    /// </summary>
    private Control TabEintragErzeugen()
    {
        var rahmen = new Border();
        rahmen.Classes.Add("tab");
        // Adds the "activetab" style class while IsActiveTab is true and removes it otherwise; the
        // anchor argument is passed as null.
        rahmen.BindClass("activetab", new Binding("IsActiveTab"), null!);
        rahmen.PointerPressed += OnTabPointerPressed;

        var kontextmenue = new ContextMenu();
        rahmen.ContextMenu = kontextmenue;
        kontextmenue.Bind(Visual.IsVisibleProperty, new Binding("!IsStartTab"));
        kontextmenue.Items.Add(TabMenuEintrag("Speichern", "save"));
        kontextmenue.Items.Add(TabMenuEintrag("Speichern unter…", "saveas"));
        kontextmenue.Items.Add(TabMenuEintrag("Drucken…", "print"));
        kontextmenue.Items.Add(new Separator());
        kontextmenue.Items.Add(TabMenuEintrag("Dateipfad öffnen", "location"));
        kontextmenue.Items.Add(TabMenuEintrag("In neuem Fenster öffnen", "newwindow"));
        kontextmenue.Items.Add(new Separator());
        kontextmenue.Items.Add(TabMenuEintrag("Schließen", "close"));

        var zeile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rahmen.Child = zeile;

        // Symbol nur auf dem Start-Tab.
        var symbol = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://PeDeF/Assets/pedef-32.png"))),
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 6, 0),
        };
        // The 32-pixel asset is drawn at 16x16, so high-quality interpolation keeps the downscaled
        // icon smooth.
        RenderOptions.SetBitmapInterpolationMode(symbol, BitmapInterpolationMode.HighQuality);
        symbol.Bind(Visual.IsVisibleProperty, new Binding("IsStartTab"));
        zeile.Children.Add(symbol);

        var titel = new Button();
        titel.Classes.Add("tablabel");
        titel.Click += OnTabClick;
        titel.Bind(ContentControl.ContentProperty, new Binding("TabTitle"));
        titel.Bind(ToolTip.TipProperty, new Binding("TabToolTip"));
        zeile.Children.Add(titel);

        var schliessen = new Button();
        schliessen.Classes.Add("tabclose");
        schliessen.Click += OnCloseTabClick;
        schliessen.Content = "✕";
        schliessen.Bind(Visual.IsVisibleProperty, new Binding("!IsStartTab"));
        // This tooltip is a fixed string translated once when the entry is built, unlike the title
        // tooltip, which is bound.
        ToolTip.SetTip(schliessen, Uebersetzt("Schließen (Strg+W)"));
        zeile.Children.Add(schliessen);

        return rahmen;
    }

    /// <summary>
    /// Menüeintrag des Tab-Kontextmenüs; die Aktion steht im Tag.
    /// </summary>
    private MenuItem TabMenuEintrag(string text, string aktion)
    {
        // Only Header is translated; Tag keeps the untranslated action key, so the click handler
        // can tell items apart in any language.
        var eintrag = new MenuItem
        {
            Header = Uebersetzt(text),
            Tag = aktion,
        };
        eintrag.Click += OnTabMenuClick;
        return eintrag;
    }

    /// <summary>
    /// Calls the T markup extension from code by invoking ProvideValue directly, with no service
    /// provider.
    /// </summary>
    private static string Uebersetzt(string text) => new T(text).ProvideValue(null!);
}
