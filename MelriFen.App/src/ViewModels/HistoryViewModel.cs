using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriFen.App.Services;
using MelriFen.Reporting;

namespace MelriFen.App.ViewModels;

/// <summary>Past scans from every folder History reads; opening one shows its results again.</summary>
public partial class HistoryViewModel(AppSettings settings, Action<ScanOutcome> open) : ObservableObject
{
    public ObservableCollection<string> Folders { get; } = new();
    public ObservableCollection<HistoryItem> Scans { get; } = new();

    [ObservableProperty] private string? _message;

    /// <summary>Reads the folders again; the shell calls this each time the page is shown.</summary>
    public void Refresh()
    {
        Message = null;
        Folders.Clear();
        foreach (var folder in settings.HistoryFolders()) Folders.Add(folder);

        Scans.Clear();
        foreach (var item in ReportStore.List(Folders)) Scans.Add(item);
        if (Scans.Count == 0) Message = "No scans yet. Reports you save appear here.";
    }

    [RelayCommand]
    private void Open(HistoryItem? item)
    {
        if (item is null) return;
        // The manifest is the scan's record; the list may be older than the folder's contents.
        var result = File.Exists(item.JsonPath) ? JsonManifestWriter.Read(item.JsonPath) : null;
        if (result is null)
        {
            Message = "This scan's manifest has been moved or deleted, so its results can't be shown.";
            return;
        }
        open(new ScanOutcome(result, item.HtmlPath, item.JsonPath));
    }
}
