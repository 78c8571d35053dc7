/*
 * Drives the license dialog. It reads the shared license manager's status into display properties,
 * checks the license agreement and the user's input, and then runs a trial or activation request
 * through one busy wrapper. After that it refreshes the status, records agreement acceptance in
 * the settings, and raises RequestClose with a flag saying whether scanning is now allowed.
 */
using System.IO;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelriFen.App.Services;
using MelriFen.Licensing;

namespace MelriFen.App.ViewModels;

/// <summary>Enter your email to start a trial, enter a key to activate, or close to stay in trial state.</summary>
public partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _manager = AppLicensing.Manager;
    private readonly AppSettings _settings;
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.Compiled);

    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string? _detail;
    [ObservableProperty] private bool _showTrial;
    [ObservableProperty] private bool _isLicensed;

    [ObservableProperty] private string _email = "";
    [ObservableProperty] private bool _marketingConsent;
    [ObservableProperty] private string _licenseKey = "";

    [ObservableProperty] private bool _needsEula;
    [ObservableProperty] private bool _acceptEula;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _busyText;
    [ObservableProperty] private string? _error;


    public LicenseViewModel(AppSettings settings)
    {
        _settings = settings;
        // Any stored version below the current one means this agreement has not been accepted yet.
        NeedsEula = settings.AcceptedEulaVersion < AppLicensing.CurrentEulaVersion;
        Refresh();
    }

    /// <summary>Raised when the dialog should close; true if the app may scan now.</summary>
    public event EventHandler<bool>? RequestClose;

    public bool IsSandbox => _manager.Config.IsSandbox;
    public string CloseText => IsLicensed ? "Close" : "Continue without activating";

    /// <summary>
    /// Re-reads the manager's status. Call it after any action that may change the license.
    /// </summary>
    private void Refresh()
    {
        var status = _manager.Status;
        // A not-activated status always gets this fixed headline, and a default detail if its own
        // is null; every other state shows its status text unchanged.
        Headline = status.State == LicenseState.NotActivated ? "Activate MelriFen" : status.Headline;
        Detail = status.State == LicenseState.NotActivated
            ? status.Detail ?? "Start a free 14-day trial, or enter the license key from your purchase email."
            : status.Detail;
        IsLicensed = status.CanScan;
        // Trial entry is offered only before activation or after a trial ends, so an active trial
        // or a purchased license hides it.
        ShowTrial = status.State is LicenseState.NotActivated or LicenseState.TrialExpired;
    }

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        Error = null;
        if (!CheckEula())
            return;
        // Only the trimmed text is checked here; the manager receives Email as the user typed it.
        if (!EmailPattern.IsMatch(Email.Trim()))
        {
            Error = "Enter a valid email address. Your trial key is sent there.";
            return;
        }
        await RunAsync("Starting your trial",
            () => _manager.StartTrialAsync(Email, MarketingConsent));
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        Error = null;
        if (!CheckEula())
            return;
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            Error = "Enter the license key from your purchase email.";
            return;
        }
        await RunAsync("Activating", () => _manager.ActivateKeyAsync(LicenseKey));
    }

    [RelayCommand]
    private void Buy() => WebViewHost.OpenExternally(_manager.Config.PricingUrl);

    [RelayCommand]
    private void OpenEula()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "EULA.txt");
        if (File.Exists(path))
            WebViewHost.OpenExternally(path);
    }

    [RelayCommand]
    private void Close()
    {
        // The agreement is enforced on close only when scanning is allowed. An unlicensed user may
        // close without accepting, which yields false below.
        if (NeedsEula && _manager.Status.CanScan)
        {
            if (!CheckEula())
                return;
            SaveEulaAcceptance();
        }
        // The app may scan only when it is licensed and the agreement no longer needs acceptance.
        RequestClose?.Invoke(this, _manager.Status.CanScan && !NeedsEula);
    }

    private bool CheckEula()
    {
        if (!NeedsEula)
            return true;
        if (AcceptEula)
            return true;
        Error = "Please read and accept the license agreement first.";
        return false;
    }

    /// <summary>
    /// Sets the busy state, runs the action, and closes on success. The close request is raised
    /// after the finally block so the busy flags are already cleared.
    /// </summary>
    private async Task RunAsync(string busyText, Func<Task> action)
    {
        IsBusy = true;
        BusyText = busyText;
        var close = false;
        try
        {
            await action();
            // Reached only if the action did not throw. Acceptance is saved even when the
            // refreshed status still does not allow scanning.
            SaveEulaAcceptance();
            Refresh();
            if (_manager.Status.CanScan)
                close = true;
            else
                Error = (_manager.Status.Headline + " " + _manager.Status.Detail).Trim();
        }
        catch (LicenseActionException ex)
        {
            // License errors carry a user-facing message; any other exception gets a generic
            // prefix below.
            Error = ex.Message;
        }
        catch (Exception ex)
        {
            Error = "Something went wrong: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }

        if (close)
            RequestClose?.Invoke(this, true);
    }

    private void SaveEulaAcceptance()
    {
        if (!NeedsEula)
            return;
        _settings.AcceptedEulaVersion = AppLicensing.CurrentEulaVersion;
        // A failed save is ignored, but NeedsEula is still cleared, so acceptance holds for the
        // rest of this session.
        try { _settings.Save(); } catch (Exception) { }
        NeedsEula = false;
    }

    /// <summary>
    /// CloseText is computed from IsLicensed, so its change notification has to be raised by hand.
    /// </summary>
    partial void OnIsLicensedChanged(bool value) => OnPropertyChanged(nameof(CloseText));
}
