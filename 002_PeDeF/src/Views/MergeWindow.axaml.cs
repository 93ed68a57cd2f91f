/*
 * Collects PDF files for merging, each with an optional page-range text, and returns them as the
 * dialog result. `_files` is the only state: each edit changes it, then calls `Show` to rebuild
 * the visible list and restore the selection. On OK, each non-empty range is parsed against that
 * file's page count. Errors stay in the window instead of closing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using PeDeF.Core;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PeDeF.Views;

public partial class MergeWindow : Window
{
    private readonly List<(string Path, string Range)> _files = new();

    public MergeWindow()
    {
        InitializeComponent();
        // Copies the selected entry's stored range into the input box, and clears the box when
        // nothing is selected.
        FileList.SelectionChanged += (_, _) => RangeInput.Text = Selected is { } i ? _files[i].Range : string.Empty;
    }

    /// <summary>
    /// Returns null for -1 (no selection) and for any index past the list.
    /// </summary>
    private int? Selected => FileList.SelectedIndex < 0 || FileList.SelectedIndex >= _files.Count
        ? null : FileList.SelectedIndex;

    private void Show(int select)
    {
        FileList.ItemsSource = _files.Select(f => f.Range.Length == 0
            ? Path.GetFileName(f.Path)
            : Loc.F($"{Path.GetFileName(f.Path)}  ·  Seiten {f.Range}")).ToList();
        // Clamps the requested index, so removing the last of three entries (`Show(2)`, count now
        // 2) selects index 1.
        FileList.SelectedIndex = _files.Count == 0 ? -1 : Math.Clamp(select, 0, _files.Count - 1);
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("PDFs zum Anhängen wählen"),
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
        });

        // Picked items without a local path are dropped; the last entry is then selected.
        _files.AddRange(picked.Select(f => f.TryGetLocalPath()).OfType<string>().Select(p => (p, string.Empty)));
        Show(_files.Count - 1);
    }

    private void Move(int offset)
    {
        if (Selected is not { } i || i + offset < 0 || i + offset >= _files.Count) return;
        (_files[i], _files[i + offset]) = (_files[i + offset], _files[i]);
        Show(i + offset);
    }

    private void OnUp(object? sender, RoutedEventArgs e) => Move(-1);
    private void OnDown(object? sender, RoutedEventArgs e) => Move(1);

    private void OnRemove(object? sender, RoutedEventArgs e)
    {
        if (Selected is not { } i) return;
        _files.RemoveAt(i);
        Show(i);
    }

    private void OnRangeEdited(object? sender, RoutedEventArgs e)
    {
        // Skips unchanged trimmed text, so the list is not rebuilt needlessly.
        if (Selected is not { } i || _files[i].Range == (RangeInput.Text ?? string.Empty).Trim()) return;
        _files[i] = (_files[i].Path, (RangeInput.Text ?? string.Empty).Trim());
        Show(i);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Commits a range still in the box before validating.
        OnRangeEdited(sender, e);
        if (_files.Count == 0)
        {
            ErrorText.Text = Loc.T("Bitte mindestens eine Datei hinzufügen.");
            ErrorText.IsVisible = true;
            return;
        }

        try
        {
            var pages = new PdfPageService();
            var sources = new List<MergeSource>();
            foreach (var (path, range) in _files)
            {
                // The page count is read only when a range was given; an empty range passes null
                // instead.
                IReadOnlyList<int>? pageList = range.Length == 0 ? null : PageRange.Parse(range, pages.GetPageCount(path));
                sources.Add(new MergeSource(path, pageList));
            }
            Close(sources);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException or PdfReaderException)
        {
            // Parse, I/O, access and PDF read errors show their message, and the window stays
            // open.
            ErrorText.Text = ex.Message;
            ErrorText.IsVisible = true;
        }
    }
}
