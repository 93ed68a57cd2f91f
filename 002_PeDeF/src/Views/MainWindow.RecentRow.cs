/*
 * Builds in code the visual template for one row of the recent-files list: a border holding a
 * five-column grid with a selection checkbox, a name link above its path, opened and size texts,
 * and an actions button with a flyout menu. Every shown value comes from a binding on the row's
 * data context, so one built row serves whichever item is set as its context. Convert, compress,
 * merge and split items carry a string tag and share OnRecentActionClick, while open, open-folder
 * and remove items have a null tag and their own handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PeDeF.Localization;

namespace PeDeF.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call returns a new control tree with its own flyout and handler subscriptions;
        /// nothing is shared between rows.
        /// </summary>
        private Control BuildRecentRow()
        {
            var row = new Border();
            row.Classes.Add("recentrow");
            // Registered on the border so double-taps bubbling up from anywhere in the row reach
            // OnRecentRowDoubleTapped.
            row.AddHandler(InputElement.DoubleTappedEvent, OnRecentRowDoubleTapped);

            // Fixed widths total 370 pixels and the star column takes the rest, so in a 600-pixel
            // row the name column gets 230.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,150,110,70") };
            row.Child = grid;

            var selectBox = new CheckBox();
            Grid.SetColumn(selectBox, 0);
            // Two-way so ticking the box writes IsSelected back to the item, and item changes
            // update the box.
            selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected", BindingMode.TwoWay));
            grid.Children.Add(selectBox);

            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            Grid.SetColumn(nameStack, 1);
            var openLink = new Button();
            openLink.Classes.Add("recentlink");
            // Same handler as the flyout's first item, so clicking the name and choosing that menu
            // entry take the same path.
            openLink.Click += OnRecentOpenClick;
            openLink.Bind(ContentControl.ContentProperty, new Binding("Name"));
            nameStack.Children.Add(openLink);
            var pathText = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
            // A resource observable instead of a fixed brush lets the colour follow later changes
            // to that resource.
            pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("TextMutedBrush"));
            nameStack.Children.Add(pathText);
            grid.Children.Add(nameStack);

            grid.Children.Add(CreateMutedColumnText("OpenedText", 2));
            grid.Children.Add(CreateMutedColumnText("SizeText", 3));

            var actionsButton = new Button
            {
                Content = "⋮",
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            actionsButton.Classes.Add("icon");
            Grid.SetColumn(actionsButton, 4);
            ToolTip.SetTip(actionsButton, T.Get("Aktionen"));

            var menu = new MenuFlyout();
            menu.Items.Add(CreateRecentMenuItem(T.Get("Öffnen"), null, OnRecentOpenClick));
            menu.Items.Add(CreateRecentMenuItem(T.Get("Dateipfad öffnen"), null, OnRecentOpenFolderClick));
            menu.Items.Add(new Separator());

            var convertItem = new MenuItem { Header = T.Get("Konvertieren in") };
            // Each pair is a visible header and the tag stored on its menu item for the shared
            // handler.
            var targets = new[]
            {
                ("Word", "word"),
                ("Excel", "excel"),
                ("PowerPoint", "ppt"),
                ("PNG", "png"),
                ("JPEG", "jpeg"),
                ("Text", "text"),
                ("HTML", "html"),
                ("RTF", "rtf")
            };
            foreach (var (header, tag) in targets)
                convertItem.Items.Add(CreateRecentMenuItem(header, tag, OnRecentActionClick));
            menu.Items.Add(convertItem);

            menu.Items.Add(CreateRecentMenuItem(T.Get("Komprimieren"), "compress", OnRecentActionClick));
            menu.Items.Add(CreateRecentMenuItem(T.Get("Zusammenführen"), "merge", OnRecentActionClick));
            menu.Items.Add(CreateRecentMenuItem(T.Get("Teilen"), "split", OnRecentActionClick));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateRecentMenuItem(T.Get("Aus der Liste entfernen"), null, OnRecentRemoveClick));

            actionsButton.Flyout = menu;
            grid.Children.Add(actionsButton);

            return row;
        }

        /// <summary>
        /// Makes one muted text in the given grid column, bound to the named property of the data
        /// context.
        /// </summary>
        private static TextBlock CreateMutedColumnText(string bindingPath, int column)
        {
            var text = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, column);
            text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextMutedBrush"));
            return text;
        }

        /// <summary>
        /// A null tag is allowed for items whose handler does not need one.
        /// </summary>
        private static MenuItem CreateRecentMenuItem(string header, string? tag, EventHandler<RoutedEventArgs> handler)
        {
            var item = new MenuItem { Header = header, Tag = tag };
            item.Click += handler;
            return item;
        }
    }
}
