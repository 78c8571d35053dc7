/*
 * Turns one finished scan into what the results window shows. The constructor works out the
 * summary text, severity counts, table rows and column protection rows once from the ScanResult,
 * and those get-only properties keep their values from then on. The findings list is a collection
 * view filtered by Matches, which reads the severity toggles, the selected area and the search
 * text. Each of those properties calls Refresh when it changes, so the list is filtered again. The
 * commands work with the saved HTML report and the clipboard, and report problems or success
 * through Notice.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriFen.App.Services;
using MelriFen.Core;

namespace MelriFen.App.ViewModels;

/// <summary>Drives the results window: an at a glance summary up top, then tabs for what was found
/// and for the full profile.</summary>
public partial class ResultsViewModel : ObservableObject
{
    /// <summary>
    /// This string is the first entry in Areas and the default SelectedArea. Matches compares
    /// against it to switch area filtering off, so all three places must use this same constant.
    /// </summary>
    private const string AllAreas = "All areas";

    private readonly ScanOutcome _outcome;
    /// <summary>
    /// Supplied by the caller. ViewReport passes this view model to it only after checking that the
    /// report file still exists.
    /// </summary>
    private readonly Action<ResultsViewModel> _showReport;

    // Filter settings for the findings list.
    [ObservableProperty] private bool _showHigh = true;
    [ObservableProperty] private bool _showMedium = true;
    [ObservableProperty] private bool _showLow = true;
    [ObservableProperty] private string _selectedArea = AllAreas;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private Finding? _selectedFinding;

    // Which tab is active.
    [ObservableProperty] private bool _isFindingsTab = true;
    [ObservableProperty] private bool _isTablesTab;
    [ObservableProperty] private bool _isProtectionTab;

    [ObservableProperty] private string? _notice;

    public ResultsViewModel(ScanOutcome outcome, Action<ResultsViewModel> showReport)
    {
        _outcome = outcome;
        _showReport = showReport;
        ScanResult result = outcome.Result;

        Title = result.Source.SourceName;
        // ToLocalTime converts the UTC scan time to local time. The quoted 'at' is literal text,
        // and tt adds the current culture's AM/PM marker.
        Subtitle = $"{result.Source.SourceType}, scanned {result.ScannedAtUtc.ToLocalTime():MMMM d, yyyy 'at' h:mm tt}";

        Score = result.OverallScore;
        Rating = result.Rating;
        RatingNote = result.RatingNote;
        Dimensions = result.DimensionScores.Select(d => new DimensionRow(
            d.Dimension.ToString(), Describe(d.Dimension), d.Score, d.FindingCount)).ToList();

        HighCount = result.Findings.Count(f => f.Severity == Severity.High);
        MediumCount = result.Findings.Count(f => f.Severity == Severity.Medium);
        LowCount = result.Findings.Count(f => f.Severity == Severity.Low);

        // N0 formats the total with group separators and no decimals; under en-US, 1234567 prints
        // as "1,234,567".
        long totalRows = result.Source.Tables.Sum(t => t.RowCount);
        CountsText = $"{result.Source.Tables.Count} tables and {totalRows:N0} rows. " +
                     $"{HighCount} high, {MediumCount} medium and {LowCount} low severity findings.";

        Tables = result.Source.Tables
            .Select(t => new TableRow(t.FullName, t.RowCount, t.Columns.Count, t.HasPrimaryKey ? "Yes" : "No",
                t.SampledRows, t.ProfilingError))
            .ToList();

        // The area choices are the Dimension enum's member names. Matches compares
        // Dimension.ToString() with the selected name, so filtering only works because these are
        // exact names.
        Areas = [AllAreas, .. Enum.GetNames<Dimension>()];

        HasNoFindings = result.Findings.Count == 0;
        FindingsTabText = $"Findings ({result.Findings.Count})";
        TablesTabText = $"Tables ({Tables.Count})";

        // Whatever the scanner could tell us about how the data is secured, whether or not there
        // is anything to act on.
        HasProtectionInfo = result.Source.EncryptedAtRest is not null;
        EncryptionAtRestText = result.Source.EncryptedAtRest switch
        {
            true => "On. Database files and backups are encrypted.",
            false => "Off. Copied database files or backups can be read elsewhere.",
            null => ""
        };

        // Column level protection, flattened so it can be bound and filtered.
        var withProtection = result.Source.Tables
            .SelectMany(t => t.Columns.Where(c => c.Protections.Count > 0 || c.SensitivityLabel is not null)
                .Select(c => (Table: t, Column: c)))
            .ToList();

        // A column can count as both encrypted and masked. A column that only has a sensitivity
        // label counts as neither, even though it is in the list.
        ProtectedColumnsText = $"{withProtection.Count(x => ProtectionInfo.IsEncrypted(x.Column))} encrypted, " +
                               $"{withProtection.Count(x => ProtectionInfo.IsMasked(x.Column))} masked";
        UnmaskText = result.Source.UnmaskPrincipals.Count == 0
            ? "Only the database owner and server administrators."
            : string.Join(", ", result.Source.UnmaskPrincipals);

        ProtectionRows = withProtection.Select(x =>
        {
            // Merges the database-wide unmask principals with the column's own and drops
            // duplicates; for example, "a, b" and "b, c" give "a, b, c".
            List<string> unmask = result.Source.UnmaskPrincipals.Concat(x.Column.UnmaskPrincipals).Distinct().ToList();
            // Encrypted columns always name key holders and ignore unmask principals. Otherwise,
            // an empty list falls back to owner and administrators.
            string who = ProtectionInfo.IsEncrypted(x.Column) ? "Applications holding the key"
                : unmask.Count == 0 ? "Owner and administrators"
                : string.Join(", ", unmask);
            return new ProtectionRow(x.Table.FullName + "." + x.Column.Name,
                ProtectionInfo.Describe(x.Column), ProtectionInfo.StrengthOf(x.Column), who);
        }).ToList();

        ProtectionTabText = "Protection";

        // Setting Filter on the default view hides rows without changing result.Findings, so the
        // counts and summaries above still cover every finding.
        Findings = CollectionViewSource.GetDefaultView(result.Findings);
        Findings.Filter = Matches;
        // Starts with the first finding selected. This is null when the scan found nothing.
        SelectedFinding = result.Findings.FirstOrDefault();
    }

    public string Title { get; }
    public string Subtitle { get; }
    public int Score { get; }
    public string Rating { get; }
    public string? RatingNote { get; }
    public string CountsText { get; }

    public IReadOnlyList<DimensionRow> Dimensions { get; }
    public IReadOnlyList<TableRow> Tables { get; }
    public IReadOnlyList<string> Areas { get; }
    public ICollectionView Findings { get; }

    public bool HasNoFindings { get; }
    public int HighCount { get; }
    public int MediumCount { get; }
    public int LowCount { get; }

    /// <summary>Severity labels with counts.</summary>
    public string HighLabel => $"High  {HighCount}";
    public string MediumLabel => $"Medium  {MediumCount}";
    public string LowLabel => $"Low  {LowCount}";

    /// <summary>Tab headings; the findings and tables headings include counts.</summary>
    public string FindingsTabText { get; }
    public string TablesTabText { get; }
    public string ProtectionTabText { get; }

    public string HtmlPath => _outcome.HtmlPath;
    public bool HasProtectionInfo { get; }
    public string EncryptionAtRestText { get; }
    public string ProtectedColumnsText { get; }
    public string UnmaskText { get; }
    public IReadOnlyList<ProtectionRow> ProtectionRows { get; }

    private bool Matches(object item)
    {
        // Any item that is not a Finding is hidden.
        if (item is not Finding f) return false;

        // A severity other than these three is never hidden by the toggles.
        if (f.Severity == Severity.High && !ShowHigh) return false;
        if (f.Severity == Severity.Medium && !ShowMedium) return false;
        if (f.Severity == Severity.Low && !ShowLow) return false;

        // The area filter compares enum names as plain strings.
        if (SelectedArea != AllAreas && f.Dimension.ToString() != SelectedArea) return false;

        // The search is trimmed, so text made only of spaces turns the filter off. Otherwise a
        // finding stays if its target or message contains the text, ignoring case.
        string? search = SearchText?.Trim();
        return string.IsNullOrEmpty(search) ||
               f.Target.Contains(search, StringComparison.OrdinalIgnoreCase) ||
               f.Message.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These generated hooks run after each filter property changes. Refresh runs Matches again for
    /// every finding.
    /// </summary>
    partial void OnShowHighChanged(bool value) => Findings.Refresh();
    partial void OnShowMediumChanged(bool value) => Findings.Refresh();
    partial void OnShowLowChanged(bool value) => Findings.Refresh();
    partial void OnSelectedAreaChanged(string value) => Findings.Refresh();
    partial void OnSearchTextChanged(string value) => Findings.Refresh();

    [RelayCommand]
    private void ViewReport()
    {
        // The file is checked when the button is clicked, because it can move after the scan. If
        // it is gone, the user gets a notice instead of the report callback running.
        if (!File.Exists(_outcome.HtmlPath))
        {
            Notice = "The report file has been moved or deleted, so it can't be shown or printed.";
            return;
        }
        _showReport(this);
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        if (File.Exists(_outcome.HtmlPath))
        {
            // /select opens Explorer with the report highlighted. The path is quoted so spaces
            // survive.
            Process.Start("explorer.exe", "/select,\"" + _outcome.HtmlPath + "\"");
        }
        else if (Directory.Exists(Path.GetDirectoryName(_outcome.HtmlPath)))
        {
            // If the file is gone but its folder is still there, the folder opens. If both are
            // gone, nothing happens and no notice is set.
            Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(_outcome.HtmlPath) + "\"");
        }
    }

    [RelayCommand]
    private void CopySummary()
    {
        ScanResult result = _outcome.Result;
        var sb = new StringBuilder();
        // Builds plain text meant for pasting elsewhere: the heading and score, each dimension's
        // score, then up to five findings.
        sb.AppendLine($"AI Data Readiness: {result.Source.SourceName}");
        sb.AppendLine($"Score {result.OverallScore}/100, {result.Rating}");
        if (result.RatingNote is not null) sb.AppendLine(result.RatingNote);
        sb.AppendLine();
        foreach (DimensionScore d in result.DimensionScores)
            sb.AppendLine($"{d.Dimension}: {d.Score} ({d.FindingCount} findings)");
        sb.AppendLine();
        sb.AppendLine("Top findings:");
        // The top findings are the first five in the order result.Findings already has; nothing is
        // sorted here.
        foreach (Finding f in result.Findings.Take(5))
            sb.AppendLine($"- [{f.Severity}] {f.Target}: {f.Message}");

        System.Windows.Clipboard.SetText(sb.ToString());
        Notice = "Summary copied. Paste it into an email or document.";
    }

    /// <summary>
    /// Any Dimension value not listed gets the last description.
    /// </summary>
    private static string Describe(Dimension d) => d switch
    {
        Dimension.Quality => "Completeness, duplicates and consistency",
        Dimension.Structure => "Keys, relationships and table design",
        Dimension.Meaning => "Whether names explain the data",
        Dimension.Sensitivity => "Exposure of personal or regulated data",
        Dimension.Freshness => "Empty, stale or abandoned objects",
        _ => "Whether tools can read the data"
    };
}
