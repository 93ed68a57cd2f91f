/*
 * Builds the viewer's zoom menu and small shared resources. Eleven percentage presets, from 10 to
 * 800, all go to OnZoomPresetClick. After a separator come four fit modes, all sent to OnFitClick.
 * The static factories supply a converter and three solid brushes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using PeDeF.Converters;
using PeDeF.Core;

namespace PeDeF.Views;

public partial class MainWindow
{
    private static EnumMatchConverter CreateEnumMatchConverter() => new EnumMatchConverter();

    /// <summary>
    /// Each brush factory builds a new brush on every call, so callers never share one brush
    /// object.
    /// </summary>
    private static SolidColorBrush CreateDarkBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(4279900208u) };

    private static SolidColorBrush CreateMediumBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(4281215570u) };

    private static SolidColorBrush CreateLightBrush() =>
        new SolidColorBrush { Color = Color.FromUInt32(4292137702u) };

    private MenuFlyout CreateZoomFlyout()
    {
        MenuFlyout flyout = new MenuFlyout();

        foreach (string percent in new[] { "10", "25", "50", "75", "100", "125", "150", "200", "300", "400", "800" })
        {
            // The header shows the percent sign, but Tag keeps the bare number (for example "150"
            // behind "150%"), so the shared handler gets the value without parsing the header.
            MenuItem item = new MenuItem { Header = percent + "%", Tag = percent };
            item.Click += OnZoomPresetClick;
            flyout.Items.Add(item);
        }

        flyout.Items.Add(new Separator());

        // The Tag holds a fixed mode key that does not depend on the localized header text.
        AddFitItem(flyout, Loc.T("Tatsächliche Größe"), "Actual");
        AddFitItem(flyout, Loc.T("Ganze Seite"), "Page");
        AddFitItem(flyout, Loc.T("Seitenbreite"), "Width");
        AddFitItem(flyout, Loc.T("Seitenhöhe"), "Height");

        return flyout;
    }

    private void AddFitItem(MenuFlyout flyout, string header, string mode)
    {
        MenuItem item = new MenuItem { Header = header, Tag = mode };
        item.Click += OnFitClick;
        flyout.Items.Add(item);
    }
}
