using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PeDeF.Localization;
using AvaloniaBitmap = Avalonia.Media.Imaging.Bitmap;
#if WINDOWS
using System.Speech.Synthesis;
#endif
namespace PeDeF.Views;

/// <summary>
/// Native Avalonia desktop front end for PeDeF.
/// </summary>

public partial class MainWindow : Window
{
    private MenuFlyout CreateConvertMenuFlyout()
    {
        var flyout = new MenuFlyout();

        flyout.Items.Add(CreateConvertMenuItem("PDF → Word", OnExportWordClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → Excel", OnExportExcelClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → PowerPoint", OnExportPptClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → PNG", OnExportImagesClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → JPEG", OnExportJpegClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → HTML", OnExportHtmlClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → Text", OnExportTextClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → RTF", OnExportRtfClick));
        flyout.Items.Add(CreateConvertMenuItem("PDF → XML", OnExportXmlClick));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(CreateConvertMenuItem("Word → PDF", OnOpenOfficeClick, "word"));
        flyout.Items.Add(CreateConvertMenuItem("Excel → PDF", OnOpenOfficeClick, "excel"));
        flyout.Items.Add(CreateConvertMenuItem("PowerPoint → PDF", OnOpenOfficeClick, "ppt"));
        flyout.Items.Add(CreateConvertMenuItem(new T("Bilder → PDF").ProvideValue(null), OnImagesToPdfClick));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(CreateConvertMenuItem(T.Get("Stapelverarbeitung…"), OnBatchClick));

        return flyout;
    }

    private static MenuItem CreateConvertMenuItem(string header, EventHandler<RoutedEventArgs> onClick, string tag = null)
    {
        var item = new MenuItem { Header = header };
        if (tag != null)
            item.Tag = tag;
        item.Click += onClick;
        return item;
    }

    private static IControlTemplate CreateTileTemplate()
    {
        return new FuncControlTemplate((owner, scope) =>
        {
            var bg = new Border
            {
                Name = "bg",
                CornerRadius = new CornerRadius(5),
            };
            scope.Register("bg", bg);
            bg.Bind(Border.BackgroundProperty, owner.GetObservable(TemplatedControl.BackgroundProperty));
            bg.Bind(Decorator.PaddingProperty, owner.GetObservable(TemplatedControl.PaddingProperty));

            var panel = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
            };
            bg.Child = panel;

            var title = new TextBlock
            {
                FontSize = 19,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            title.Bind(TextBlock.TextProperty, owner.GetObservable(Control.TagProperty));
            title.Bind(TextBlock.ForegroundProperty, owner.GetObservable(TemplatedControl.ForegroundProperty));
            panel.Children.Add(title);

            var content = new ContentPresenter
            {
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            content.Bind(ContentPresenter.ContentProperty, owner.GetObservable(ContentControl.ContentProperty));
            content.SetValue(Avalonia.Controls.Documents.TextElement.FontSizeProperty, 11d);
            content.Bind(Avalonia.Controls.Documents.TextElement.ForegroundProperty, owner.GetObservable(TemplatedControl.ForegroundProperty));
            panel.Children.Add(content);

            return bg;
        });
    }

    private static ITemplate<Panel> CreateHorizontalItemsPanel()
    {
        return new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
        });
    }
}
