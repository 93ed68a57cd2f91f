/*
 * A batch-processing dialog collects local file paths, an option index and, if required, a target
 * folder, then runs a caller-supplied async callback on each file in turn. The list of path and
 * status pairs is the single source for the displayed list, which ShowFiles rebuilds after every
 * change. While a run is in progress, the _running flag makes remove, clear, close and start do
 * nothing, and four buttons are disabled. With the parameterless constructor no callback is set,
 * so start does nothing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PeDeF.Views;

/// <summary>Fenster für die Stapelverarbeitung mehrerer Dateien.</summary>
public partial class BatchWindow : Window
{
    /// <summary>
    /// Receives the file path, the selected option index and the target folder, which is null when
    /// none was picked.
    /// </summary>
    private readonly Func<string, int, string?, Task>? _process;
    private readonly bool _needsFolder;
    private readonly List<(string Path, string Status)> _files = new();
    private readonly string[] _patterns = { "*.*" };

    private string? _folder;
    private bool _running;

    public BatchWindow() { InitializeComponent(); }

    /// <summary>Aufruf aus der Anwendung: Texte, Auswahl, Dateifilter, ob ein Zielordner gebraucht wird
    /// und die Verarbeitung einer Datei (bekommt Pfad, Auswahl und Zielordner).</summary>
    public BatchWindow(string title, string intro, string choiceLabel, IReadOnlyList<string> choices,
                       int selected, string[] patterns, bool needsFolder,
                       Func<string, int, string?, Task> process)
    {
        InitializeComponent();
        Title = title;
        Intro.Text = intro;
        ChoiceLabel.Text = choiceLabel;
        ChoiceBox.ItemsSource = choices;
        // Clamps the start selection into the valid range: with 3 choices a value of 5 becomes 2,
        // and with no choices it becomes 0.
        ChoiceBox.SelectedIndex = System.Math.Clamp(selected, 0, System.Math.Max(0, choices.Count - 1));
        _patterns = patterns;
        _needsFolder = needsFolder;
        FolderRow.IsVisible = needsFolder;
        _process = process;
    }

    private void ShowFiles()
    {
        // The displayed list keeps the same order and indexes as _files, which OnRemove relies on.
        // An empty status shows only the file name.
        FileList.ItemsSource = _files
            .Select(f => f.Status.Length == 0 ? System.IO.Path.GetFileName(f.Path)
                : System.IO.Path.GetFileName(f.Path) + "  —  " + f.Status)
            .ToList();
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Dateien hinzufügen"),
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType(Loc.T("Dateien")) { Patterns = _patterns } }
        });
        // Picked items without a local path are dropped, and a path already in the list is skipped
        // by exact string comparison.
        foreach (var path in files.Select(f => f.TryGetLocalPath()).OfType<string>())
            if (_files.All(f => f.Path != path))
                _files.Add((path, string.Empty));
        ShowFiles();
    }

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, so it is range-checked before removing.
        if (_running || FileList.SelectedIndex < 0 || FileList.SelectedIndex >= _files.Count)
            return;
        _files.RemoveAt(FileList.SelectedIndex);
        ShowFiles();
    }

    private void OnClear(object? sender, RoutedEventArgs e)
    {
        if (_running)
            return;
        _files.Clear();
        ShowFiles();
    }

    private async void OnPickFolder(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Loc.T("Zielordner"),
            AllowMultiple = false
        });
        if (folders.Count > 0)
        {
            var path = folders[0].TryGetLocalPath();
            // A folder without a local path is ignored, and the previous choice stays in effect.
            if (path is not null)
            {
                _folder = path;
                FolderText.Text = path;
            }
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e)
    {
        if (!_running)
            Close();
    }

    private async void OnStart(object? sender, RoutedEventArgs e)
    {
        if (_running || _process is null)
            return;
        if (_files.Count == 0) { StatusText.Text = Loc.T("Bitte zuerst Dateien hinzufügen."); return; }
        if (_needsFolder && _folder is null) { StatusText.Text = Loc.T("Bitte einen Zielordner wählen."); return; }

        _running = true;
        StartButton.IsEnabled = AddButton.IsEnabled = RemoveButton.IsEnabled = ClearButton.IsEnabled = false;
        // The option is read once, so changing the selection during a run does not affect files
        // still to come.
        var choice = ChoiceBox.SelectedIndex;
        var done = 0;
        for (var i = 0; i < _files.Count; i++)
        {
            var path = _files[i].Path;
            _files[i] = (path, Loc.T("läuft…"));
            ShowFiles();
            StatusText.Text = Loc.F($"Datei {i + 1} von {_files.Count}…");
            try
            {
                // The callback runs on the thread pool to keep the window responsive. Execution
                // continues on the UI thread afterwards, where the list and the controls are
                // updated.
                await Task.Run(() => _process(path, choice, _folder));
                _files[i] = (path, Loc.T("fertig"));
                done++;
            }
            catch (System.Exception ex)
            {
                // A failure marks only this file, and the loop goes on. For example, with 3 files
                // where the second throws, the result reads 2 of 3 processed.
                _files[i] = (path, Loc.F($"Fehler: {ex.Message}"));
            }
            ShowFiles();
        }
        StatusText.Text = Loc.F($"{done} von {_files.Count} Dateien verarbeitet.");
        // The flag is reset only after the whole list has been processed, which re-enables editing
        // and closing.
        _running = false;
        StartButton.IsEnabled = AddButton.IsEnabled = RemoveButton.IsEnabled = ClearButton.IsEnabled = true;
    }
}
