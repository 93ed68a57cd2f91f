/*
 * Builds the item rows for the attachment and signature side lists entirely in code. Each row is a
 * Border with the "commentrow" class around a vertical stack of text blocks. The text blocks bind
 * by name to properties of the row's item, so the rows get their content only from the DataContext
 * that the list assigns to each row. Attachment rows also carry four icon buttons. The buttons
 * inherit the row's DataContext, and their click handlers read that item back from the sender.
 * Signature rows have no buttons and show the details line only when the item reports that it has
 * details.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PeDeF.Localization;
using System;

namespace PeDeF.Views
{
    public partial class MainWindow : Avalonia.Controls.Window
    {
        /// <summary>Eine Zeile der Anhangliste (AttachmentInfo).</summary>
        private Control BuildAttachmentRow()
            {
                MainWindow owner = this;

                // Attachment rows use the same style class as signature rows, so both lists look
                // alike.
                var row = new Border();
                row.Classes.Add("commentrow");

                var panel = new StackPanel { Spacing = 2 };
                row.Child = panel;

                var name = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Long names are cut with an ellipsis instead of wrapping, so every row starts
                // with a single title line.
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                panel.Children.Add(name);

                var size = new TextBlock { FontSize = 10.5 };
                // The N0 format adds digit grouping and no decimals, so a Size of 1234567 shows as
                // "1,234,567 Bytes" under an English culture.
                size.Bind(TextBlock.TextProperty, new Binding("Size") { StringFormat = "{0:N0} Bytes" });
                // The brush is a dynamic resource, so the muted colour follows theme changes
                // without rebuilding the row.
                size.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
                panel.Children.Add(size);

                // The description wraps but stops at 48 units of height, so a long text is clipped
                // instead of stretching the row.
                var description = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 48
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                panel.Children.Add(description);

                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(buttons);

                // Each button's sender is the button itself, and its DataContext is the row's
                // AttachmentInfo. AttachmentOf relies on that to find the attachment to open,
                // save, describe or delete.
                buttons.Children.Add(CreateIconButton("↗", "Öffnen", owner.OnAttachmentOpenClick));
                buttons.Children.Add(CreateIconButton("💾", "Speichern unter…", owner.OnAttachmentSaveClick));
                buttons.Children.Add(CreateIconButton("✎", "Beschreibung ändern", owner.OnAttachmentDescribeClick));
                buttons.Children.Add(CreateIconButton("🗑", "Löschen", owner.OnAttachmentDeleteClick));

                return row;
            }

        /// <summary>Eine Zeile der Signaturliste (SignatureItem).</summary>
        private static Control BuildSignatureRow()
            {
                var row = new Border();
                row.Classes.Add("commentrow");

                var panel = new StackPanel { Spacing = 3 };
                row.Child = panel;

                var title = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                panel.Children.Add(title);

                var when = new TextBlock { FontSize = 10.5 };
                when.Bind(TextBlock.TextProperty, new Binding("When"));
                when.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
                panel.Children.Add(when);

                var verdict = new TextBlock
                {
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                verdict.Bind(TextBlock.TextProperty, new Binding("Verdict"));
                panel.Children.Add(verdict);

                var certificate = new TextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                certificate.Bind(TextBlock.TextProperty, new Binding("Certificate"));
                certificate.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
                panel.Children.Add(certificate);

                var details = new TextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                details.Bind(TextBlock.TextProperty, new Binding("Details"));
                // When HasDetails is false, the details block is hidden and leaves no empty line
                // in the row.
                details.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
                panel.Children.Add(details);

                return row;
            }

            private static Button CreateIconButton(string glyph, string tipKey, EventHandler<RoutedEventArgs> onClick)
            {
                var button = new Button
                {
                    Content = glyph,
                    FontSize = 12
                };
                button.Classes.Add("icon");
                // The handler listens to the Click event that the button raises on itself, so the
                // sender passed on is always this button.
                button.AddHandler(Button.ClickEvent, onClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                // The tooltip is the text that T.Get returns for the given key, fixed at the
                // moment the button is built.
                ToolTip.SetTip(button, T.Get(tipKey));
                return button;
            }
    }
}
