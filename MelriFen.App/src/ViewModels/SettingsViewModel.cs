/*
 * Loads the stored app settings and scoring options into bindable properties, lets the user edit
 * them, and writes them back only when Save passes validation. The constructor calls Reload, which
 * fills every property from the shared AppSettings object and from ScoringStore; edits stay in
 * these properties until Save copies them out. The license part mirrors AppLicensing.Manager's
 * status into display properties through LoadLicense, and each license action sets LicenseBusy,
 * clears LicenseMessage, and ends in a finally block that clears the busy flag and reloads that
 * display. Opening the license manager is left to whoever handles LicenseDialogRequested.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MelriFen.App.Services;
using MelriFen.Core;
using MelriFen.Licensing;

namespace MelriFen.App.ViewModels;

/// <summary>
/// Edits the settings that shape the scanner's results: how many rows to sample, where reports
/// are saved, and how the score is weighted.
/// </summary>
/// <remarks>
/// Every value here takes effect on the next scan.
/// </remarks>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Shared settings object: Reload reads from it, and only Save writes into it and persists it.
    /// </summary>
    private readonly AppSettings _settings;

    /// <summary>
    /// Rows sampled per table; Validate rejects values under 10, and RestoreDefaults sets 1000.
    /// </summary>
    [ObservableProperty] private int _sampleSize;

    /// <summary>Where reports are saved. Blank means the default folder.</summary>
    [ObservableProperty] private string _outputFolder = "";

    /// <summary>
    /// When false, Save stores an empty folder, and Reload shows the folder box blank.
    /// </summary>
    [ObservableProperty] private bool _rememberFolder;

    // Severity weights.
    [ObservableProperty] private double _lowWeight;
    [ObservableProperty] private double _mediumWeight;
    [ObservableProperty] private double _highWeight;
    /// <summary>
    /// Validate requires a value greater than 0.
    /// </summary>
    [ObservableProperty] private double _steepness;
    /// <summary>
    /// Validate requires a value from 0 to 100 inclusive.
    /// </summary>
    [ObservableProperty] private int _gateThreshold;

    // Dimension weights.
    [ObservableProperty] private double _qualityWeight;
    /// <summary>
    /// Validate rejects a negative value in any of the six area weights, and also rejects the set
    /// when they add up to 0.
    /// </summary>
    [ObservableProperty] private double _structureWeight;
    [ObservableProperty] private double _meaningWeight;
    [ObservableProperty] private double _sensitivityWeight;
    [ObservableProperty] private double _freshnessWeight;
    [ObservableProperty] private double _reachabilityWeight;

    /// <summary>
    /// Status text from Save, Validate or RestoreDefaults; Reload clears it.
    /// </summary>
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;

    public SettingsViewModel(AppSettings settings)
    {
        // Reload runs here so every bound property holds stored values before the view first reads
        // them.
        _settings = settings;
        Reload();
    }

    /// <summary>
    /// Says where reports are saved when no folder is chosen.
    /// </summary>
    public string DefaultFolderHint =>
        "Optional. If you leave this blank, reports are saved in " +
        $"{AppPaths.DefaultReportsFolder}. To use your own folder every time, choose it and tick Remember this folder.";

    /// <summary>Shows the license in Settings.</summary>
    public void LoadLicense()
    {
        var status = AppLicensing.Manager.Status;
        // A license that isn't activated gets a fixed headline instead of the status headline.
        LicenseHeadline = status.State == LicenseState.NotActivated ? "Not activated" : status.Headline;
        LicenseDetail = status.Detail;
        // Falls back to the manager's email when the status names no holder.
        LicensedTo = status.LicensedTo ?? AppLicensing.Manager.Email;
        LicenseKeyMasked = status.MaskedKey;
        // True only when a masked key exists.
        HasLicense = status.MaskedKey is not null;
    }

    /// <summary>Asks the shell to open the license manager.</summary>
    public event EventHandler? LicenseDialogRequested;

    [ObservableProperty] private string _licenseHeadline = "";
    [ObservableProperty] private string? _licenseDetail;

    /// <summary>Who this license is registered to.</summary>
    [ObservableProperty] private string? _licensedTo;

    /// <summary>The key, masked. Never the whole key.</summary>
    [ObservableProperty] private string? _licenseKeyMasked;

    [ObservableProperty] private bool _hasLicense;
    /// <summary>
    /// True while a check or deactivation runs; each of those methods clears it in its finally
    /// block.
    /// </summary>
    [ObservableProperty] private bool _licenseBusy;
    [ObservableProperty] private string? _licenseMessage;

    /// <summary>
    /// Raises the event and does nothing more; with no subscriber, nothing happens.
    /// </summary>
    [RelayCommand]
    private void ManageLicense() => LicenseDialogRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Checks with the server now. Without a license on this computer there's nothing to check,
    /// so the button says so.
    /// </summary>
    [RelayCommand]
    private async Task CheckLicenseAsync()
    {
        LicenseBusy = true;
        LicenseMessage = null;
        var manager = AppLicensing.Manager;
        try
        {
            // This early return still runs the finally block, so the busy flag is cleared and the
            // license display reloads.
            if (!manager.Status.CanScan && manager.Status.MaskedKey is null)
            {
                LicenseMessage = "There's no license on this computer yet. Select Enter license key.";
                return;
            }

            // Success is judged by whether the last online check time moves. If RefreshAsync
            // returns with the time unchanged, the server wasn't reached, and the offline message
            // is shown instead.
            var before = manager.LastOnlineCheck;
            await manager.RefreshAsync();
            // A NotActivated state after the refresh also counts as checked, even when the time
            // didn't change.
            LicenseMessage = manager.LastOnlineCheck != before || manager.Status.State == LicenseState.NotActivated
                ? "License checked."
                : "Couldn't reach the license server. Your license keeps working; try again when you're online.";
        }
        catch (Exception ex)
        {
            LicenseMessage = "The license couldn't be checked: " + ex.Message;
        }
        finally
        {
            LicenseBusy = false;
            // Runs whether the refresh succeeded or threw, so the display shows the manager's
            // latest status.
            LoadLicense();
        }
    }

    /// <summary>Releases this computer's activation so the license can be used elsewhere.</summary>
    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // No is the default button; any answer other than Yes returns before the busy flag or
        // message is touched.
        if (MessageBox.Show(
                "Deactivate MelriFen on this computer?\n\nThis frees the license so you can "
                + "activate it on another computer. Your reports and settings stay here.",
                "Deactivate this computer", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }

        LicenseBusy = true;
        LicenseMessage = null;
        try
        {
            await AppLicensing.Manager.DeactivateAsync();
            LicenseMessage = "This computer has been deactivated.";
        }
        catch (LicenseActionException ex)
        {
            // This exception's message is shown as is, while any other exception gets a prefix.
            LicenseMessage = ex.Message;
        }
        catch (Exception ex)
        {
            LicenseMessage = "Something went wrong: " + ex.Message;
        }
        finally
        {
            LicenseBusy = false;
            LoadLicense();
        }
    }

    /// <summary>Discards unsaved changes and reads the stored settings again.</summary>
    public void Reload()
    {
        // Reload also refreshes the license display and clears any license message.
        LoadLicense();
        LicenseMessage = null;

        SampleSize = _settings.SampleSize;
        RememberFolder = _settings.RememberOutputFolder;
        // A folder that isn't remembered is shown blank, which means the default folder.
        OutputFolder = _settings.RememberOutputFolder ? _settings.OutputFolder : "";

        // Scoring options come from ScoringStore, kept apart from the AppSettings object.
        Apply(ScoringStore.Load());
        Message = null;
    }

    private void Apply(ScoringOptions o)
    {
        // Missing severity entries fall back to 2, 5 and 10.
        LowWeight = o.SeverityWeights.GetValueOrDefault(Severity.Low, 2);
        MediumWeight = o.SeverityWeights.GetValueOrDefault(Severity.Medium, 5);
        HighWeight = o.SeverityWeights.GetValueOrDefault(Severity.High, 10);
        Steepness = o.Steepness;
        GateThreshold = o.GateThreshold;

        // A missing area entry falls back to 0. If every entry is missing, Validate blocks saving
        // until one weight is above 0.
        QualityWeight = o.DimensionWeights.GetValueOrDefault(Dimension.Quality);
        StructureWeight = o.DimensionWeights.GetValueOrDefault(Dimension.Structure);
        MeaningWeight = o.DimensionWeights.GetValueOrDefault(Dimension.Meaning);
        SensitivityWeight = o.DimensionWeights.GetValueOrDefault(Dimension.Sensitivity);
        FreshnessWeight = o.DimensionWeights.GetValueOrDefault(Dimension.Freshness);
        ReachabilityWeight = o.DimensionWeights.GetValueOrDefault(Dimension.Reachability);
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        // The dialog starts in the chosen folder if it exists, then in the default reports folder
        // if that exists, and otherwise in Documents.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where reports are saved",
            InitialDirectory = Directory.Exists(OutputFolder)
                ? OutputFolder
                : Directory.Exists(AppPaths.DefaultReportsFolder)
                    ? AppPaths.DefaultReportsFolder
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool; a cancel leaves OutputFolder unchanged.
        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // Nothing is written when validation fails; only the first problem found is shown.
        var problem = Validate();
        if (problem is not null)
        {
            Show(problem, error: true);
            return;
        }

        var scoring = new ScoringOptions
        {
            SeverityWeights = new Dictionary<Severity, double>
            {
                [Severity.Low] = LowWeight,
                [Severity.Medium] = MediumWeight,
                [Severity.High] = HighWeight,
            },
            Steepness = Steepness,
            GateThreshold = GateThreshold,
            DimensionWeights = new Dictionary<Dimension, double>
            {
                [Dimension.Quality] = QualityWeight,
                [Dimension.Structure] = StructureWeight,
                [Dimension.Meaning] = MeaningWeight,
                [Dimension.Sensitivity] = SensitivityWeight,
                [Dimension.Freshness] = FreshnessWeight,
                [Dimension.Reachability] = ReachabilityWeight,
            },
        };

        try
        {
            // Scoring is stored first, so if a later step throws, the new scoring options are
            // already kept while the message reports the failure.
            ScoringStore.Save(scoring);

            _settings.SampleSize = SampleSize;
            // A blank folder turns Remember off, so a ticked box with an empty folder saves as not
            // remembered and the box unticks in the view.
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                RememberFolder = false;
            }

            _settings.RememberOutputFolder = RememberFolder;
            // Surrounding spaces are trimmed only in the stored value, not in the property.
            _settings.OutputFolder = RememberFolder ? OutputFolder.Trim() : "";
            _settings.Save();

            Show("Settings saved. They apply to your next scan.", error: false);
        }
        catch (Exception ex)
        {
            Show("Settings couldn't be saved. " + ex.Message, error: true);
        }
    }

    [RelayCommand]
    private void RestoreDefaults()
    {
        // Uses the defaults that a new ScoringOptions carries; nothing is stored until Save runs.
        Apply(new ScoringOptions());
        SampleSize = 1000;
        OutputFolder = "";
        RememberFolder = false;
        Show("Defaults restored. Select Save settings to keep them.", error: false);
    }

    /// <summary>Checks the numbers before saving. Returns the problem, or null.</summary>
    private string? Validate()
    {
        // Checks run in order and return the first failure, so the user sees one problem at a
        // time.
        if (SampleSize < 10)
            return "Rows sampled per table must be at least 10.";
        if (LowWeight < 0 || MediumWeight < 0 || HighWeight < 0)
            return "Severity weights can't be negative.";
        if (Steepness <= 0)
            return "Steepness must be greater than 0.";
        if (GateThreshold is < 0 or > 100)
            return "The gate threshold must be between 0 and 100.";

        // For example, six zeros sum to 0 and are rejected, while one weight of 0.5 with the rest
        // at 0 passes.
        double[] dims = [QualityWeight, StructureWeight, MeaningWeight, SensitivityWeight,
            FreshnessWeight, ReachabilityWeight];
        if (dims.Any(w => w < 0))
            return "Area weights can't be negative.";
        if (dims.Sum() <= 0)
            return "At least one area needs a weight above 0.";

        return null;
    }

    private void Show(string text, bool error)
    {
        // Both values are set together so the text and its error styling always match.
        Message = text;
        MessageIsError = error;
    }
}
