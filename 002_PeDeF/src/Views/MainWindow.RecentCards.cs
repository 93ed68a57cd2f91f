/*
 * Builds the controls for the recent-files area of the main window: a wrapping panel, and a button
 * card whose parts take their text and state from bindings to a data context with Path, Name,
 * OpenedText and IsSelected. Clicks on the card and its menu entries go to shared handlers. Every
 * conversion and action entry goes to one handler and differs only by the string in its Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PeDeF.Localization;

namespace PeDeF.Views;

public partial class MainWindow : Window
{
    // Panel for the recent files: cards flow from left to right.
    private static Control BuildRecentPanel() =>
        new WrapPanel { Orientation = Orientation.Horizontal };

    // Card for one recent file, with its context menu.
    private Control BuildRecentCard()
    {
        var card = new Button();
        card.Classes.Add("recentcard");
        // A left click and the first menu entry share OnRecentOpenClick, so both open the same
        // file.
        card.Click += OnRecentOpenClick;
        card.Bind(ToolTip.TipProperty, new Binding("Path"));

        var open = new MenuItem { Header = T.Get("Öffnen") };
        open.Click += OnRecentOpenClick;

        var openFolder = new MenuItem { Header = T.Get("Dateipfad öffnen") };
        openFolder.Click += OnRecentOpenFolderClick;

        var convert = new MenuItem { Header = T.Get("Konvertieren in") };
        // Each pair gives the shown header and the tag the action handler receives. Unlike the
        // other entries, these headers do not pass through T.Get.
        foreach (var (header, tag) in new[]
                 {
                     ("Word", "word"), ("Excel", "excel"), ("PowerPoint", "ppt"), ("PNG", "png"),
                     ("JPEG", "jpeg"), ("Text", "text"), ("HTML", "html"), ("RTF", "rtf")
                 })
            convert.Items.Add(RecentAction(header, tag));

        var remove = new MenuItem { Header = T.Get("Aus der Liste entfernen") };
        remove.Click += OnRecentRemoveClick;

        var flyout = new MenuFlyout();
        flyout.Items.Add(open);
        flyout.Items.Add(openFolder);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(convert);
        flyout.Items.Add(RecentAction(T.Get("Komprimieren"), "compress"));
        flyout.Items.Add(RecentAction(T.Get("Zusammenführen"), "merge"));
        flyout.Items.Add(RecentAction(T.Get("Teilen"), "split"));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(remove);
        card.ContextFlyout = flyout;

        var check = new CheckBox { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(check, Dock.Top);
        // TwoWay means ticking the box writes IsSelected back to the bound item, not just shows
        // it.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });

        var opened = new TextBlock { FontSize = 11 };
        DockPanel.SetDock(opened, Dock.Bottom);
        opened.Bind(TextBlock.TextProperty, new Binding("OpenedText"));
        // The resource observable makes the brush follow the resource's current value rather than
        // a one-time lookup.
        opened.Bind(TextBlock.ForegroundProperty, opened.GetResourceObservable("TextMutedBrush"));

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextBrush"));

        var content = new DockPanel();
        // Order matters here: the two docked children are placed first, and the last child, name,
        // fills the space left between them.
        content.Children.Add(check);
        content.Children.Add(opened);
        content.Children.Add(name);
        card.Content = content;

        return card;
    }

    /// <summary>
    /// Every entry made here shares OnRecentActionClick, so that handler can tell actions apart
    /// only by Tag.
    /// </summary>
    private MenuItem RecentAction(string header, string tag)
    {
        var item = new MenuItem { Header = header, Tag = tag };
        item.Click += OnRecentActionClick;
        return item;
    }
}
