using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PeDeF.ViewModels;

/// <summary>
/// Das Fenster hält die geöffneten Tabs und zeigt immer genau eines davon.
/// </summary>
public partial class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// The start tab is created here and CloseTab refuses to remove it, so Tabs always keeps at
    /// least one entry and the neighbour lookup after a removal has something to pick.
    /// </summary>
    public ShellViewModel()
    {
        var first = new MainViewModel { IsStartTab = true };
        Tabs.Add(first);
        Active = first;
    }

    /// <summary>Alle Tabs, inklusive des Startreiters.</summary>
    public System.Collections.ObjectModel.ObservableCollection<MainViewModel> Tabs { get; } = [];

    [ObservableProperty] private MainViewModel? _active;

    /// <summary>
    /// Exactly one tab ends up with IsActiveTab set; a null value clears the flag on every tab.
    /// </summary>
    partial void OnActiveChanged(MainViewModel? value)
    {
        foreach (var tab in Tabs)
            tab.IsActiveTab = ReferenceEquals(tab, value);
    }

    /// <summary>Die echten Dokument-Tabs, ohne die Startseite.</summary>
    public System.Collections.Generic.IEnumerable<MainViewModel> Documents =>
        Tabs.Where(t => !t.IsStartTab);

    /// <summary>Ein bereits geöffnetes Dokument unter <paramref name="path"/>.</summary>
    public MainViewModel? FindByPath(string path)
    {
        // Both sides go through GetFullPath, so relative and absolute spellings of one file match;
        // Windows paths compare case-insensitively, others ordinally.
        var full = System.IO.Path.GetFullPath(path);
        var cmp = System.OperatingSystem.IsWindows()
            ? System.StringComparison.OrdinalIgnoreCase
            : System.StringComparison.Ordinal;
        return Documents.FirstOrDefault(t =>
            t.CurrentPath is { } p && string.Equals(System.IO.Path.GetFullPath(p), full, cmp));
    }

    /// <summary>Übernimmt einen abgerissenen Tab und macht ihn zum aktiven.</summary>
    public void AdoptTab(MainViewModel vm)
    {
        Tabs.Add(vm);
        Active = vm;
    }

    /// <summary>Wechselt zum vorherigen/nächsten Tab (Ring).</summary>
    public void Cycle(int step)
    {
        if (Tabs.Count < 2 || Active is null) return;
        // Adding Count keeps the sum non-negative before the modulo, e.g. index 0, step -1, 3 tabs
        // gives (0 - 1 + 3) % 3 = 2. This only holds while step stays within ±Count.
        var index = (Tabs.IndexOf(Active) + step + Tabs.Count) % Tabs.Count;
        Active = Tabs[index];
    }

    /// <summary>Öffnet einen neuen, noch leeren Tab und macht ihn aktiv.</summary>
    public MainViewModel NewTab()
    {
        var vm = new MainViewModel();
        Tabs.Add(vm);
        Active = vm;
        return vm;
    }

    /// <summary>Schließt einen Tab; schließt der aktive, rückt der Nachbar nach.</summary>
    public void CloseTab(MainViewModel vm)
    {
        if (vm.IsStartTab) return; // die Startseite bleibt immer erreichbar

        var index = Tabs.IndexOf(vm);
        if (index < 0) return;

        var wasActive = ReferenceEquals(Active, vm);
        Tabs.Remove(vm);
        // After removal the right-hand neighbour has moved into the old index; if the last tab was
        // closed, Min picks the new last one, e.g. closing index 2 of 3 selects Tabs[1].
        if (wasActive)
            Active = Tabs[Math.Min(index, Tabs.Count - 1)];
    }
}

/// <summary>
/// Wurzel-Viewmodel aller ViewModel-Klassen.
/// </summary>
public abstract class ViewModelBase : ObservableObject { }
