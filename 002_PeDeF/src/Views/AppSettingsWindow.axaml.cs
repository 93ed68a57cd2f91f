/*
 * Copies the shared application settings into combo boxes and check boxes on construction. On
 * save, it writes every control back into the same settings object, commits it, reapplies the
 * theme and reconfigures auto-save. Combo items are matched to setting values by their Tag
 * strings. Save closes with the commit result and Cancel closes with null.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PeDeF.Localization;
using PeDeF.ViewModels;
namespace PeDeF.Views;

/// <summary>Application settings window (edits persisted on save).</summary>
public partial class AppSettingsWindow : Window
{
    /// <summary>
    /// Edits in OnSave change this shared settings object in place before CommitSettings is called.
    /// </summary>
    private readonly AppState _state = AppState.Current;

    public AppSettingsWindow()
    {
        InitializeComponent();
        var s = _state.Settings;
        Select(ThemeBox, s.Theme);
        Select(ZoomBox, s.DefaultZoom);
        Select(ViewModeBox, s.DefaultViewMode);
        Select(PageSizeBox, s.BlankPageSize);
        ToolbarBox.IsChecked = s.ShowToolbar;
        StatusBarBox.IsChecked = s.ShowStatusBar;
        NewWindowBox.IsChecked = s.OpenInNewWindow;
        WarnTabsBox.IsChecked = s.WarnOnCloseMultipleTabs;
        LandscapeBox.IsChecked = s.BlankPageLandscape;
        RememberRecentBox.IsChecked = _state.RememberRecent;
        AuthorBox.Text = s.AnnotationAuthor;
        // The integer is turned into an invariant string, for example 5 becomes "5", to match an
        // item Tag; OnSave parses it back, so these tags must be invariant integer strings.
        Select(AutoSaveBox,
            s.AutoSaveMinutes.ToString(CultureInfo.InvariantCulture));
        Select(LanguageBox, s.Language);
        LanguageHint.Text =
            "Wird nach einem Neustart von PeDeF wirksam. · " +
            "Takes effect after restarting PeDeF.";
    }

    private void OnDefaultAppClick(object? sender, RoutedEventArgs e)
    {
        // On other platforms the click does nothing.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // UseShellExecute lets the OS resolve the ms-settings URI instead of treating it as an
            // executable path.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps")
            {
                UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            // Settings not openable — nothing to report here.
        }
    }

    /// <summary>
    /// An unknown or null value selects the first item, for example an unrecognised stored theme;
    /// First throws if the box holds no ComboBoxItem.
    /// </summary>
    private static void Select(ComboBox box, string? value) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == value)
            ?? box.Items.OfType<ComboBoxItem>().First();

    /// <summary>
    /// Relies on a non-null selection whose Tag is a string, which Select establishes in the
    /// constructor.
    /// </summary>
    private static string Selected(ComboBox box) =>
        (string)((ComboBoxItem)box.SelectedItem!).Tag!;

    private void OnSave(object? sender, RoutedEventArgs e)
    {
        var s = _state.Settings;
        s.Theme = Selected(ThemeBox);
        s.DefaultZoom = Selected(ZoomBox);
        s.DefaultViewMode = Selected(ViewModeBox);
        s.BlankPageSize = Selected(PageSizeBox);
        s.ShowToolbar = ToolbarBox.IsChecked ?? false;
        s.ShowStatusBar = StatusBarBox.IsChecked ?? false;
        s.OpenInNewWindow = NewWindowBox.IsChecked ?? false;
        s.WarnOnCloseMultipleTabs = WarnTabsBox.IsChecked ?? false;
        s.BlankPageLandscape = LandscapeBox.IsChecked ?? false;
        s.AnnotationAuthor = AuthorBox.Text?.Trim() ?? string.Empty;
        s.AutoSaveMinutes = int.Parse(Selected(AutoSaveBox),
            CultureInfo.InvariantCulture);
        s.Language = Selected(LanguageBox);
        _state.RememberRecent = RememberRecentBox.IsChecked ?? false;
        // The theme and auto-save are still applied when the commit returns false; the result only
        // becomes the dialog result.
        bool ok = _state.CommitSettings();
        App.ApplyTheme(s.Theme);
        MainWindow.ConfigureAutoSave();
        Close(ok);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);
}
