/*
 * Builds a dialog that shows one editor per form field and returns the edited values together. The
 * constructor registers each editor by field name in one of three maps and stacks labels and
 * editors in a scrolling list. The confirm button closes the window with a FormFillResult read
 * from those maps, and cancel closes it with null.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using PeDeF.Core;

namespace PeDeF.Views;

/// <summary>Die Werte aus dem Formular-Dialog, wie <see cref="PdfFormService.FillFields"/> und <see cref="PdfFormService.SetChoice"/> sie nehmen.</summary>
public sealed record FormFillResult(
    IReadOnlyDictionary<string, string> TextValues,
    IReadOnlyDictionary<string, bool> CheckValues,
    IReadOnlyDictionary<string, string> ChoiceValues);

/// <summary>Formular ausfüllen: ein Eingabefeld je Formularfeld; OK gibt alle Werte auf einmal zurück.</summary>
public sealed class FormFillWindow : Window
{
    /// <summary>
    /// Filled only in the constructor and read only when the confirm button builds the result; a
    /// repeated field name replaces the earlier editor in its map, though both stay on screen.
    /// </summary>
    private readonly Dictionary<string, TextBox> _texts = new();
    private readonly Dictionary<string, CheckBox> _checks = new();
    private readonly Dictionary<string, ComboBox> _choices = new();

    public FormFillWindow(IReadOnlyList<FormField> fields)
    {
        Title = Loc.T("Formular ausfüllen");
        Width = 460;
        MaxHeight = 640;
        // The height follows the content up to MaxHeight 640, beyond which the ScrollViewer
        // scrolls the list.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new StackPanel { Spacing = 8 };
        foreach (var field in fields)
        {
            // Each arm stores the new editor in its map and yields it; choice fields without
            // options and any other kind fall to null, get no editor and are absent from the
            // result.
            Control? editor = field.Kind switch
            {
                FormFieldKind.Text => _texts[field.Name] = new TextBox { Text = field.Text },
                FormFieldKind.CheckBox => _checks[field.Name] = new CheckBox { IsChecked = field.Checked, Content = field.Name },
                FormFieldKind.Radio or FormFieldKind.Combo or FormFieldKind.List when field.Options is { Count: > 0 } options
                    => _choices[field.Name] = new ComboBox { ItemsSource = options, SelectedItem = field.Text, HorizontalAlignment = HorizontalAlignment.Stretch },
                _ => null,
            };
            if (editor is null) continue;
            // A check box shows the field name as its own content, so only other editors get a
            // label above.
            if (editor is not CheckBox) list.Children.Add(new TextBlock { Text = field.Name });
            list.Children.Add(editor);
        }
        var ok = new Button { Content = Loc.T("Übernehmen"), IsDefault = true };
        // A null text becomes an empty string, a null check state counts as false, and a choice
        // whose selection is not a string is left out.
        ok.Click += (_, _) => Close(new FormFillResult(
            _texts.ToDictionary(t => t.Key, t => t.Value.Text ?? string.Empty),
            _checks.ToDictionary(c => c.Key, c => c.Value.IsChecked == true),
            _choices.Where(c => c.Value.SelectedItem is string).ToDictionary(c => c.Key, c => (string)c.Value.SelectedItem!)));
        var cancel = new Button { Content = Loc.T("Abbrechen"), IsCancel = true };
        cancel.Click += (_, _) => Close(null);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        var root = new DockPanel { Margin = new Avalonia.Thickness(20) };
        // Adding the buttons first, docked at the bottom, lets the scroll viewer, as last child,
        // fill the rest, so the buttons stay visible.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { Content = list, Margin = new Avalonia.Thickness(0, 0, 0, 12) });
        Content = root;
    }
}
