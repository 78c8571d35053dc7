using System.Net;
using System.Net.Http;

namespace MelriFen.Licensing;

/// <summary>
/// Raised when an operation fails in a way the caller should show the user
/// rather than retry (for example, a dead trial link).
/// </summary>
public sealed class LicenseActionException(string message) : Exception(message);

/// <summary>
/// Owns the scanner's license state: the cached machine-file certificate, its
/// verification, and its refresh. Everything the app needs to decide anything
/// goes through here.
/// </summary>
public sealed partial class LicenseManager
{
    private readonly LicensingConfig _config;
    private readonly LicenseStore _store;
    private readonly KeygenClient _keygen;
    private readonly TrialClient _trials;
    private readonly DateTimeOffset _buildDate;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _fingerprint;
    /// <summary>
    /// Allows one holder at a time, so a deactivation can't interleave with another gated change to
    /// _stored.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private StoredLicense _stored = new();
    private LicenseSnapshot? _snapshot;
    private string? _notice;

    public LicenseManager(
        LicensingConfig config, LicenseStore store, HttpClient http,
        DateTimeOffset buildDate, string? fingerprint = null, Func<DateTimeOffset>? clock = null)
    {
        _config = config;
        _store = store;
        _keygen = new KeygenClient(http, config);
        _trials = new TrialClient(http, config);
        _buildDate = buildDate;
        // The clock can be injected so that refresh timing and the LastSeen high-water mark can be
        // driven by tests.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The fingerprint is computed once, so every check in this instance compares against the
        // same value.
        _fingerprint = fingerprint ?? MachineIdentity.Fingerprint();
        Status = LicenseStatus.NotActivated();
    }

    public LicensingConfig Config => _config;
    public LicenseStatus Status { get; private set; }

    /// <summary>Email on the license, when verified.</summary>
    public string? Email => _snapshot?.Email;

    /// <summary>Last confirmed-good Keygen check.</summary>
    public DateTimeOffset? LastOnlineCheck => _stored.LastOnlineCheckUtc;

    public event EventHandler? StatusChanged;

    /// <summary>Load the cached license and work out where it stands. Never throws, never waits.</summary>
    public void Initialize()
    {
        // The order matters here: the store must load before verifying, and verifying must finish
        // before evaluating, because Evaluate reads both _stored and _snapshot.
        _stored = _store.Load();
        _snapshot = TryVerify(_stored.Certificate);
        Evaluate(recordSeen: true);
    }

    /// <summary>True when a foreground check-out should run.</summary>
    public bool RefreshDue
        => _stored.LicenseKey is not null
        && (_stored.LastOnlineCheckUtc is not { } last || _clock() - last > _config.RefreshInterval
            // A cache-based state means a previous check-out was refused. The app
            // must get a new chance to ask the server so a renewal or machine
            // reset can restore access automatically.
            || Status.State is LicenseState.UpdatesExpired
               or LicenseState.NeedsReconnect or LicenseState.TrialExpired);

    /// <summary>
    /// Start a trial: request a key from the trial service, then activate it.
    /// </summary>
    /// <exception cref="LicenseActionException">The link failed; show the message.</exception>
    /// <exception cref="HttpRequestException">Couldn't reach the license server.</exception>
    public async Task StartTrialAsync(string email, bool marketingConsent, CancellationToken ct = default)
    {
        string key;
        try
        {
            // The email is trimmed so stray whitespace from input doesn't reach the trial service.
            key = await _trials.RequestTrialAsync(
                email.Trim(), marketingConsent, _fingerprint, MachineIdentity.DisplayName(), ct);
        }
        catch (TrialException e)
        {
            // Trial service failures become user-facing messages, while network errors pass
            // through unchanged.
            throw new LicenseActionException(e.Message);
        }
        // A trial key then goes through the same activation path as a purchased key.
        await ActivateKeyAsync(key, ct);
    }

    /// <summary>Release this machine's activation on Keygen and forget the cached license.</summary>
    /// <exception cref="LicenseActionException">The server couldn't be reached or refused; show the message.</exception>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_stored.LicenseKey is { } key)
            {
                // The stored machine id is preferred, and the id inside the verified certificate
                // is the fallback.
                var machineId = _stored.MachineId ?? _snapshot?.MachineId;
                try
                {
                    // With no known machine id, nothing is sent to the server, but the local state
                    // is still cleared below.
                    if (machineId is not null)
                    {
                        await _keygen.DeactivateAsync(key, machineId, ct);
                    }
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    // Throwing here skips the clear below, so an unreachable server leaves the
                    // cached license untouched.
                    throw new LicenseActionException(
                        "Couldn't reach the license server, so this computer wasn't deactivated. Try again when you're online.");
                }
                catch (KeygenException e) when (e.Status == HttpStatusCode.NotFound)
                {
                    // Already gone on the server; only the local state is left to clear.
                }
                catch (KeygenException e)
                {
                    throw new LicenseActionException("The license server couldn't deactivate this computer: " + e.Message);
                }
            }

            // Local state is dropped only after the server released the machine, or reported it
            // already gone, or when there was no key or machine id to release.
            _store.Clear();
            _stored = new StoredLicense();
            _snapshot = null;
            Evaluate(recordSeen: false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Check out a license file for <paramref name="key"/> on this machine's existing
    /// activation, verify it, cache it and evaluate the state. Returns false when the
    /// file doesn't verify here; throws when the machine is not activated or Keygen rejects.
    /// </summary>
    private async Task<bool> DownloadLicenseFileAsync(string key, CancellationToken ct)
    {
        // A null machine id means this fingerprint has no activation on the key.
        var machineId = await _keygen.FindMachineAsync(key, _fingerprint, ct)
                        ?? throw new LicenseActionException("This computer isn't activated for that license.");
        var certificate = await _keygen.CheckOutAsync(key, machineId, ct);
        var snapshot = TryVerify(certificate);
        if (snapshot is null || !string.Equals(snapshot.Fingerprint, _fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            // On a failed verification nothing is saved, so the previously cached license stays in
            // effect.
            return false;
        }

        var now = _clock();
        // A fresh, verified check-out lifts any earlier server block.
        _stored.ServerBlockedCode = null;
        _stored.LicenseKey = key;
        _stored.MachineId = machineId;
        _stored.Certificate = certificate;
        // Both timestamps take the same instant: the online check resets the refresh interval, and
        // LastSeen advances the clock high-water mark.
        _stored.LastOnlineCheckUtc = now;
        _stored.LastSeenUtc = now;
        _store.Save(_stored);
        _snapshot = snapshot;
        // A pending notice is cleared because there is now a real license to describe.
        _notice = null;
        Evaluate(recordSeen: false);
        return true;
    }

    private LicenseSnapshot? TryVerify(string? certificate)
    {
        if (string.IsNullOrWhiteSpace(certificate))
        {
            return null;
        }
        try
        {
            var snapshot = MachineFile.Verify(certificate, _config.PublicKeyHex);
            // A genuine file for a different machine is not this machine's license.
            return string.Equals(snapshot.Fingerprint, _fingerprint, StringComparison.OrdinalIgnoreCase)
                ? snapshot
                : null;
        }
        catch (LicenseFileException)
        {
            return null;
        }
    }

    private void Evaluate(bool recordSeen)
    {
        var now = _clock();
        // LastSeenUtc is passed in so the evaluator can compare the current time against the
        // furthest time already seen.
        Status = LicenseEvaluator.Evaluate(_snapshot, _stored.LicenseKey, _config, now, _buildDate, _stored.LastSeenUtc);

        // A server revocation must outlive a restart, even while the cached
        // certificate still verifies.
        if (_stored.ServerBlockedCode is not null && _snapshot is not null)
        {
            // Kind and masked key are carried over so the user can still see which license was
            // suspended.
            Status = new LicenseStatus(
                LicenseState.LockedOut, Status.Kind,
                false,
                "This license has been suspended.",
                "Please contact support@vendor.example.",
                MaskedKey: Status.MaskedKey);
        }
        else if (Status.State == LicenseState.NotActivated && _notice is not null)
        {
            // A notice only replaces the detail when nothing is activated; real states keep their
            // own detail.
            Status = Status with { Detail = _notice };
        }

        // A clock that stops being flagged means a wound-back clock can no
        // longer be cashed in, so the high-water mark moves forward — but only
        // ever forward. Saved on its own rather than waiting for a check-out:
        // in grace with a failing network there may be none for days.
        if (recordSeen && _stored.LicenseKey is not null && Status.State != LicenseState.ClockWrong
            && (_stored.LastSeenUtc is not { } seen || now > seen))
        {
            _stored.LastSeenUtc = now;
            // Save failures are swallowed so that Initialize can keep its promise never to throw.
            try { _store.Save(_stored); } catch (Exception) { }
        }

        // The event fires on every evaluation, even when the state is unchanged.
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
