using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PeDeF.Localization;

namespace PeDeF.Views;

/// <summary>
/// Vollbild-Präsentation eines geöffneten Dokuments – zeigt nur fertig gerenderte
/// Seiten-Bitmaps an.
/// Blättern: Rechts/Runter/Leertaste/Enter/PageDown vorwärts, Links/Hoch/Backspace/PageUp
/// zurück, Linksklick vorwärts, Rechtsklick zurück,
/// Pos1/Ende springt zur ersten/letzten Seite, Esc oder F5 beendet.
/// </summary>
public partial class PresentationWindow : Window
{
    private readonly IReadOnlyList<Bitmap> _pages;
    private int _index;

    public PresentationWindow() : this(Array.Empty<Bitmap>(), 0) { }

    public PresentationWindow(IReadOnlyList<Bitmap> pages, int startIndex)
    {
        InitializeComponent();
        _pages = pages;
        // Math.Max keeps the upper bound at 0 for an empty list, since Math.Clamp throws when max
        // is below min; e.g. 5 pages and startIndex 9 gives index 4.
        _index = Math.Clamp(startIndex, 0, Math.Max(0, pages.Count - 1));
        Show(_index);
        // Takes the keys even while a button of the main window still holds the keyboard focus.
        Opened += (_, _) => Focus();
    }

    private void Show(int index)
    {
        // With no pages there is nothing to show and clamping to Count - 1 = -1 would throw, so
        // slide and counter stay empty.
        if (_pages.Count == 0)
        {
            return;
        }
        // Clamping makes stepping past either end stay on the first or last page instead of
        // wrapping.
        _index = Math.Clamp(index, 0, _pages.Count - 1);
        Slide.Source = _pages[_index];
        Counter.Text = $"{_index + 1} / {_pages.Count}";
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Every key counts as handled unless the default branch resets it, so only the listed keys
        // are swallowed.
        e.Handled = true;
        switch (e.Key)
        {
            case Key.Right:
            case Key.Down:
            case Key.Space:
            case Key.Enter:
            case Key.PageDown:
                Show(_index + 1);
                break;
            case Key.Left:
            case Key.Up:
            case Key.Back:
            case Key.PageUp:
                Show(_index - 1);
                break;
            case Key.Home:
                Show(0);
                break;
            case Key.End:
                Show(_pages.Count - 1);
                break;
            case Key.Escape:
            case Key.F5:
                // Close with a result hands _index back to whoever awaited ShowDialog.
                Close(_index);   // gibt die zuletzt gezeigte Seite ans Hauptfenster zurück
                break;
            default:
                e.Handled = false;
                break;
        }
    }

    // Rechtsklick = vorherige Seite, sonst nächste.
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        => Show(_index + (e.GetCurrentPoint(this).Properties.IsRightButtonPressed ? -1 : 1));
}
