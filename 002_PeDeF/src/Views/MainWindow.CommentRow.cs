/*
 * Builds in code, not markup, the row shown for one comment entry: a checkbox, a column of text
 * and edit and delete buttons. Every value is bound by property name to the row's data context, so
 * one built row serves whichever item it is given. Taps and button clicks are passed to handlers
 * elsewhere in MainWindow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PeDeF.Localization;

namespace PeDeF.Views
{
    public partial class MainWindow : Window
    {
        private Control BuildCommentRow()
        {
            var border = new Border { Classes = { "commentrow" } };
            // Adds the "selected" style class while the bound IsSelected value is true.
            border.BindClass("selected", new Binding("IsSelected"), null);
            border.Tapped += OnCommentRowTapped;
            // Auto,*,Auto keeps the checkbox and buttons at natural width and gives the text
            // column all remaining space.
            var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto") };

            var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(cb, 0);
            // TwoWay so ticking the box writes back to the item's IsChecked.
            cb.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            grid.Children.Add(cb);

            var info = new StackPanel { Spacing = 2 };
            Grid.SetColumn(info, 1);

            var title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            info.Children.Add(title);

            var meta = new TextBlock { FontSize = 10.5 };
            meta.Bind(TextBlock.TextProperty, new Binding("Meta"));
            // A dynamic resource lets the muted brush follow resource changes at runtime.
            meta.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
            info.Children.Add(meta);

            // MaxHeight 64 caps long contents at a few wrapped lines.
            var contents = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, MaxHeight = 64 };
            contents.Bind(TextBlock.TextProperty, new Binding("Info.Contents"));
            contents.Bind(Visual.IsVisibleProperty, new Binding("HasContents"));
            info.Children.Add(contents);
            grid.Children.Add(info);

            var btns = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(btns, 2);
            var edit = new Button { Content = "✎", Classes = { "icon" }, FontSize = 12 };
            edit.Click += OnCommentEditClick;
            // The tooltip text comes from the T localization extension, resolved here by calling
            // ProvideValue directly with no service provider.
            ToolTip.SetTip(edit, new T("Text bearbeiten").ProvideValue(null!));
            btns.Children.Add(edit);
            var del = new Button { Content = "🗑", Classes = { "icon" }, FontSize = 12 };
            del.Click += OnCommentDeleteClick;
            ToolTip.SetTip(del, new T("Löschen").ProvideValue(null!));
            btns.Children.Add(del);
            grid.Children.Add(btns);

            border.Child = grid;
            return border;
        }
    }
}
