/*
 * Holds view state for a report already written to an HTML file: a status message with an error
 * flag, plus commands that return via a caller-supplied callback or open the HTML in the system's
 * default handler. The records shape rows for dimension, table and protection listings.
 */
using System;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelriFen.App.ViewModels;

public sealed record DimensionRow(string Name, string Description, int Score, int FindingCount)
{
    /// <summary>
    /// With FindingCount 1 this ends "1 finding."; with 0 or 3 it ends "0 findings." or "3
    /// findings."
    /// </summary>
    public string Tooltip => $"{Description}. {FindingCount} finding{(FindingCount == 1 ? "" : "s")}.";
}

public sealed record TableRow(string Name, long Rows, int Columns, string Key, int Sampled, string? Problem);

public sealed record ProtectionRow(string Column, string Protection, string Strength, string WhoCanSee);

public partial class ReportViewModel : ObservableObject
{
    private readonly Action _back;

    [ObservableProperty] private string _status = "Print sends the report to any printer. Save as PDF creates a file you can email or archive.";
    [ObservableProperty] private bool _statusIsError;

    public ReportViewModel(string htmlPath, string title, Action back)
    {
        HtmlPath = htmlPath;
        Title = title;
        _back = back;
    }

    public string HtmlPath { get; }
    public string Title { get; }
    /// <summary>
    /// Drops folder and extension, so "reports/audit.html" suggests "audit.pdf".
    /// </summary>
    public string SuggestedPdfName => Path.GetFileNameWithoutExtension(HtmlPath) + ".pdf";

    [RelayCommand]
    private void Back() => _back();

    [RelayCommand]
    private void OpenInBrowser()
    {
        // A missing file is silently ignored and Status is left unchanged; UseShellExecute lets
        // the OS open the path with its associated app.
        if (File.Exists(HtmlPath))
            Process.Start(new ProcessStartInfo(HtmlPath) { UseShellExecute = true });
    }
}
