/*
 * Holds the app shell. It loads settings once and shares that instance with the scan, history and
 * settings pages. Changing the navigation index refreshes the matching page and makes it
 * CurrentPage. Results and report pages are set directly, with navigation cleared to -1. License
 * requests from the pages, and from its own command, all surface through LicenseDialogRequested.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriFen.App.Services;
using MelriFen.Licensing;

namespace MelriFen.App.ViewModels;

/// <summary>Shell state: navigation, the current page, and the help pages.</summary>
public partial class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings = AppSettings.Load();

    public AppSettings Settings => _settings;

    [ObservableProperty] private string _licenseText = "";
    [ObservableProperty] private bool _licenseNeedsAttention;
    [ObservableProperty] private object? _currentPage;

    /// <summary>Raised when the user wants to open (or renew) the license dialog.</summary>
    public event EventHandler? LicenseDialogRequested;

    [RelayCommand]
    private void OpenLicense() => LicenseDialogRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Refresh the license text and whether it needs attention.</summary>
    public void UpdateLicenseText()
    {
        var status = AppLicensing.Manager.Status;
        LicenseText = status.ShortText;
        // An active trial is flagged even though it can scan.
        LicenseNeedsAttention = !status.CanScan || status.IsTrial;
    }

    public ScanViewModel Scan { get; }
    public HistoryViewModel History { get; }
    public SettingsViewModel SettingsPage { get; }
    public HelpViewModel Help { get; } = new();

    /// <summary>
    /// Uses the assembly that holds Core.ScanResult, limited to three parts, for example "Version
    /// 1.2.3". If the assembly has no version, only "Version " remains.
    /// </summary>
    public string VersionText { get; } = "Version " +
        (typeof(Core.ScanResult).Assembly.GetName().Version?.ToString(3) ?? "");

    /// <summary>
    /// Starts at -1 so that setting 0 in the constructor is a real change and runs
    /// OnSelectedNavIndexChanged to show the scan page.
    /// </summary>
    [ObservableProperty] private int _selectedNavIndex = -1;

    public MainViewModel()
    {
        Scan = new ScanViewModel(_settings, ShowResults);
        History = new HistoryViewModel(_settings, ShowResults);
        SettingsPage = new SettingsViewModel(_settings);

        // The scan page opens the license dialog when a scan can't run.
        Scan.LicenseRequired += (_, _) => OpenLicense();
        SettingsPage.LicenseDialogRequested += (_, _) => OpenLicense();

        SelectedNavIndex = 0;
    }

    [RelayCommand]
    private void ShowHelp() => SelectedNavIndex = 3;

    private void ShowResults(ScanOutcome outcome)
    {
        CurrentPage = new ResultsViewModel(outcome, ShowReport);
        // Clearing the selection means a later click on any navigation item, including the current
        // one, counts as a change.
        SelectedNavIndex = -1;
    }

    private void ShowReport(ResultsViewModel results)
    {
        CurrentPage = new ReportViewModel(
            results.HtmlPath, results.Title,
            () => CurrentPage = results);
    }

    partial void OnSelectedNavIndexChanged(int value)
    {
        // Index 3 is also the target of ShowHelp. Any other value, including -1, leaves
        // CurrentPage as it is.
        switch (value)
        {
            case 0:
                Scan.ApplySettings();
                CurrentPage = Scan;
                break;
            case 1:
                History.Refresh();
                CurrentPage = History;
                break;
            case 2:
                SettingsPage.Reload();
                CurrentPage = SettingsPage;
                break;
            case 3:
                CurrentPage = Help;
                break;
        }
    }
}
