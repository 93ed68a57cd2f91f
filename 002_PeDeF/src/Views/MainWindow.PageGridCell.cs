/*
 * Builds in code the template for one page-grid cell. It holds a thumbnail whose picture and
 * highlight classes come from bindings to the item's Image, IsSelected and IsDropTarget
 * properties, a tool strip of rotate and delete buttons laid over it, and a page number label. The
 * cell keeps no state of its own: values come from its data context, and taps, double taps and
 * clicks go to the window's handlers. Image width follows the grid size slider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PeDeF.Localization;

namespace PeDeF.Views;

/// <summary>
/// Code-behind for the MainWindow Window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Which part of the document is read.</summary>
    private enum ReadScope
    {
        /// <summary>Only the current page.</summary>
        Page,
        /// <summary>From the current page to the end.</summary>
        FromPage,
        /// <summary>The whole document.</summary>
        Document
    }

    /// <summary>
    /// Builds one cell of the page grid: the thumbnail with its page tools,
    /// and the page number below it.
    /// </summary>
    private StackPanel BuildGridPageCell()
    {
        var cell = new StackPanel
        {
            Margin = new Thickness(10),
            Spacing = 5
        };

        // A Panel places its children in the same space, so the tool strip overlays the top of the
        // thumbnail instead of sitting beside it.
        var pageCell = new Panel();
        pageCell.Classes.Add("pagecell");
        cell.Children.Add(pageCell);

        var thumb = new Border();
        thumb.Classes.Add("thumb");
        // The bound booleans switch the "selected" and "droptarget" classes on and off, so styles
        // can highlight the cell without code here.
        thumb.BindClass("selected", new Binding("IsSelected"), null!);
        thumb.BindClass("droptarget", new Binding("IsDropTarget"), null!);
        thumb.Tapped += OnThumbnailTapped;
        thumb.DoubleTapped += OnGridThumbDoubleTapped;
        pageCell.Children.Add(thumb);

        var image = new Image
        {
            Stretch = Stretch.Uniform
        };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        // The cell is built in code, so the binding to the slider named "#GridSizeSlider" is given
        // the window's name scope explicitly to resolve that name. With Uniform stretch, the
        // height follows from the width.
        image.Bind(WidthProperty, new Binding("#GridSizeSlider.Value")
        {
            NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
        });
        thumb.Child = image;

        var tools = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Background = new ImmutableSolidColorBrush(0xE6111827),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2)
        };
        tools.Classes.Add("pagetools");
        pageCell.Children.Add(tools);

        var toolRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0
        };
        tools.Child = toolRow;

        var rotateLeft = new Button { Content = "⟲" };
        rotateLeft.Classes.Add("pagetool");
        rotateLeft.Click += OnThumbRotateLeft;
        // Translate runs once, when the cell is built, so each tooltip text is fixed at that
        // point.
        ToolTip.SetTip(rotateLeft, Translate("Links drehen"));
        toolRow.Children.Add(rotateLeft);

        var rotateRight = new Button { Content = "⟳" };
        rotateRight.Classes.Add("pagetool");
        rotateRight.Click += OnThumbRotateRight;
        ToolTip.SetTip(rotateRight, Translate("Rechts drehen"));
        toolRow.Children.Add(rotateRight);

        var delete = new Button { Content = "🗑" };
        delete.Classes.Add("pagetool");
        delete.Click += OnThumbDelete;
        ToolTip.SetTip(delete, Translate("Löschen"));
        toolRow.Children.Add(delete);

        var number = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 11
        };
        number.Bind(TextBlock.TextProperty, new Binding("Number"));
        // A dynamic resource lets the number's colour follow later changes to the TextMutedBrush
        // resource.
        number.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        cell.Children.Add(number);

        return cell;
    }

    private static string Translate(string text) => new T(text).ProvideValue(null!);
}
