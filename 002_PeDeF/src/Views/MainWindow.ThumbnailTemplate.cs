/*
 * Builds the visual for one page thumbnail in code rather than markup: a selectable image with its
 * page number beneath and a row of five page tool buttons laid over it. Every binding has no
 * explicit source, so it resolves against the DataContext the returned panel receives, reading its
 * IsSelected, Image and Number properties. Taps on the image and clicks on the tools go to the
 * window's thumbnail handlers.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using PeDeF.Core;
using PeDeF.Localization;

namespace PeDeF.Views
{
    public partial class MainWindow : Window
    {
        private StackPanel BuildThumbnail()
        {
            var thumb = new Border();
            thumb.Classes.Add("thumb");

            // The "selected" style class follows IsSelected on the data context, so styles aimed
            // at a selected thumb apply only while that value is true.
            thumb.BindClass("selected", new Binding("IsSelected"), null);
            // Listening for both Direct and Bubble routing catches a tap raised on the border
            // itself as well as one bubbling up from the image inside it.
            thumb.AddHandler(Border.TappedEvent, OnThumbnailTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Only the width is fixed; uniform stretch keeps the page's aspect ratio, so the
            // height follows from the bound image.
            thumb.Child = new Image {Width = 128, Stretch = Stretch.Uniform};
            ((Image) thumb.Child).Bind(Image.SourceProperty, new Binding("Image"));

            var num = new TextBlock {HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11};
            num.Bind(TextBlock.TextProperty, new Binding("Number"));
            num.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));

            var rotLeft = new Button {Classes = {"pagetool"}, Content = "⟲"};
            rotLeft.AddHandler(Button.ClickEvent, OnThumbRotateLeft, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(rotLeft, new T("Links drehen").ProvideValue(null));

            var rotRight = new Button {Classes = {"pagetool"}, Content = "⟳"};
            rotRight.AddHandler(Button.ClickEvent, OnThumbRotateRight, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(rotRight, new T("Rechts drehen").ProvideValue(null));

            var moveUp = new Button {Classes = {"pagetool"}, Content = "↑"};
            moveUp.AddHandler(Button.ClickEvent, OnThumbMoveUp, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(moveUp, new T("Nach oben").ProvideValue(null));

            var moveDown = new Button {Classes = {"pagetool"}, Content = "↓"};
            moveDown.AddHandler(Button.ClickEvent, OnThumbMoveDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(moveDown, new T("Nach unten").ProvideValue(null));

            var remove = new Button {Classes = {"pagetool"}, Content = "🗑"};
            remove.AddHandler(Button.ClickEvent, OnThumbDelete, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(remove, new T("Löschen").ProvideValue(null));

            // Aligning to the top and centre with an 8-unit top margin places the toolbar over the
            // upper part of the image rather than beside it.
            var pagetools = new Border
            {
                Classes = {"pagetools"},
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0),
                Background = new SolidColorBrush(Color.Parse("#E6111827")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(2),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 0,
                    Children = {rotLeft, rotRight, moveUp, moveDown, remove}
                }
            };

            // A Panel gives both children the same area, and since pagetools comes after thumb it
            // is drawn on top of it.
            var cell = new Panel
            {
                Classes = {"pagecell"},
                Children =
                {
                    thumb, pagetools
                }
            };

            // The page number goes below the cell, and the 14-unit bottom margin separates this
            // entry from whatever follows it.
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 14),
                Spacing = 5,
                Children =
                {
                    cell, num
                }
            };
        }
    }
}
