/*
 * Builds, in code rather than markup, the controls for one outline entry and one page, plus the
 * panel that lays the pages out. Each control tree gets its data from bindings to properties of
 * whatever data context it receives. An outline entry is a full-width title button with a small
 * rename and delete strip laid over its right edge. A page is a white card that stacks the
 * rendered image, a tint layer and two annotation overlays. Bound property names are plain
 * strings, so renaming one on the item objects breaks the link only at runtime, not at compile
 * time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PeDeF.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new control tree on each call, so every outline item gets its own buttons and
        /// its own click subscriptions.
        /// </summary>
        private Control BuildOutlineItem()
        {
            // The button is disabled when the item's HasTarget is false, so entries with nothing
            // to jump to cannot be clicked. The bound title is cut off with an ellipsis instead of
            // wrapping.
            var titleButton = new Button
            {
                Classes = { "outline" },
                [!InputElement.IsEnabledProperty] = new Binding("HasTarget"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12
                }
            };
            titleButton.Click += OnOutlineClick;

            var renameButton = new Button
            {
                Classes = { "pagetool" },
                Content = "✎"
            };
            renameButton.Click += OnRenameBookmarkClick;
            // The tooltip text comes from the localization extension, called directly in code with
            // no service provider.
            ToolTip.SetTip(renameButton, new PeDeF.Localization.T("Umbenennen").ProvideValue(null));

            var deleteButton = new Button
            {
                Classes = { "pagetool" },
                Content = "🗑"
            };
            deleteButton.Click += OnDeleteBookmarkClick;
            ToolTip.SetTip(deleteButton, new PeDeF.Localization.T("Löschen").ProvideValue(null));

            // A Panel draws its children in the same cell, so the tool strip sits on top of the
            // title button's right end rather than beside it. The bound Indent margin offsets the
            // whole row.
            return new Panel
            {
                Classes = { "pagecell" },
                [!Layoutable.MarginProperty] = new Binding("Indent"),
                Children =
                {
                    titleButton,
                    new Border
                    {
                        Classes = { "pagetools" },
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 4, 0),
                        Background = new ImmutableSolidColorBrush(Color.Parse("#E6111827")),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(2),
                        Child = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 0,
                            Children =
                            {
                                renameButton,
                                deleteButton
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Children are drawn in order: the page image, then a tint that ignores hit testing, then
        /// search highlights painted as fills, and last the interactive annotation layer, which
        /// lies on top so it gets pointer input.
        /// </summary>
        private Control BuildPageCell()
        {
            return new Border
            {
                Background = new ImmutableSolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 0, 22),
                HorizontalAlignment = HorizontalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 2 14 0 #1F000000"),
                Child = new Panel
                {
                    Children =
                    {
                        new Image
                        {
                            // Width comes from DisplayWidth, and Uniform stretch keeps the image's
                            // proportions, so the height follows from the image.
                            [!Image.SourceProperty] = new Binding("Image"),
                            Stretch = Stretch.Uniform,
                            [!Layoutable.WidthProperty] = new Binding("DisplayWidth")
                        },
                        new Border
                        {
                            [!Border.BackgroundProperty] = new Binding("Owner.PaperTint"),
                            IsHitTestVisible = false
                        },
                        new AnnotationOverlay
                        {
                            [!AnnotationOverlay.AnnotationsProperty] = new Binding("SearchHighlights"),
                            HighlightAsFill = true
                        },
                        new AnnotationOverlay
                        {
                            [!AnnotationOverlay.AnnotationsProperty] = new Binding("Annotations"),
                            Interactive = true,
                            [!AnnotationOverlay.ToolProperty] = new Binding("Owner.ActiveTool"),
                            [!AnnotationOverlay.InkColorProperty] = new Binding("Owner.InkColor")
                        }
                    }
                }
            };
        }

        /// <summary>
        /// A WrapPanel places the pages side by side and starts a new row when the width runs out,
        /// so one row can hold several pages.
        /// </summary>
        private static Panel BuildPagesPanel()
        {
            return new WrapPanel();
        }
    }
}
