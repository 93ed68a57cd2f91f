/*
 * Wraps a recent-file record for the recent list and adds a selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PeDeF.Core;

namespace PeDeF.ViewModels;

/// <summary>Ein Eintrag im Recent-Menü: Datei + Auswahl-Zustand.</summary>
public partial class RecentItem : ObservableObject
{
    public RecentFile File { get; }
    public string Path => File.Path;
    public string Name => File.Name;
    public string OpenedText => File.LastOpenedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>
    /// A size of zero or less shows a dash. Below 1024 bytes it shows plain bytes, and above that
    /// KB or MB with up to two decimals, so 1536 bytes gives 1.5 KB with the current culture's
    /// decimal separator.
    /// </summary>
    public string SizeText => File.SizeBytes <= 0 ? "–" : File.SizeBytes < 1024 ? $"{File.SizeBytes} B"
        : File.SizeBytes < 1024 * 1024
        ? $"{File.SizeBytes / 1024.0:0.##} KB" : $"{File.SizeBytes / (1024.0 * 1024.0):0.##} MB";

    [ObservableProperty] public partial bool IsSelected { get; set; }

    public RecentItem(RecentFile file) => File = file;
}
