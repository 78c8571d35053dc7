using System.Net;
using System.Net.Http;

namespace MelriFen.Licensing;

/// <summary>Activation and refresh: the two ways a licence file reaches this machine.</summary>
public sealed partial class LicenseManager
{
    private const string Unverified =
        "The license file from the server couldn't be verified on this computer. Please contact support@vendor-support.example.";

    /// <summary>Validate the key for this machine, activate the machine if needed, and download its licence file.</summary>
    /// <exception cref="LicenseActionException">The key was refused or the server couldn't be reached; show the message.</exception>
    public async Task ActivateKeyAsync(string key, CancellationToken ct = default)
    {
        key = key.Trim();
        await _gate.WaitAsync(ct);
        try
        {
            var validation = await _keygen.ValidateKeyAsync(key, _fingerprint, ct);
            if (!validation.Valid)
            {
                // These codes mean the key is good but this machine isn't on it yet.
                if (validation.Code is not ("NO_MACHINE" or "NO_MACHINES" or "FINGERPRINT_SCOPE_MISMATCH")
                    || validation.LicenseId is not { } licenseId)
                {
                    throw new LicenseActionException(Refusal(validation.Code, validation.Detail));
                }
                await _keygen.ActivateAsync(key, licenseId, _fingerprint, MachineIdentity.DisplayName(), ct);
            }
            if (!await DownloadLicenseFileAsync(key, ct))
            {
                throw new LicenseActionException(Unverified);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new LicenseActionException(
                "Couldn't reach the license server. Check your internet connection and try again.");
        }
        catch (KeygenException e)
        {
            throw new LicenseActionException(Refusal(e.Code, e.Message));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Check out a fresh licence file for the stored key. Offline, the cached state stays; a
    /// machine gone from the server clears the licence with a notice; a suspension is kept.
    /// </summary>
    /// <exception cref="LicenseActionException">The server answered but the file didn't verify.</exception>
    /// <exception cref="KeygenException">The server refused in another way.</exception>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_stored.LicenseKey is not { } key)
            {
                return;
            }
            bool verified;
            try
            {
                verified = await DownloadLicenseFileAsync(key, ct);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Offline: the cached file keeps deciding, and LastOnlineCheck stays where it was.
                return;
            }
            catch (Exception e) when (e is LicenseActionException or KeygenException { Status: HttpStatusCode.NotFound })
            {
                // The machine is gone from the server (reset or deactivated elsewhere): this
                // computer is no longer activated, and the notice says why.
                _store.Clear();
                _stored = new StoredLicense();
                _snapshot = null;
                _notice = "This computer's activation was removed on the license server. Enter your license key to activate it again.";
                Evaluate(recordSeen: false);
                return;
            }
            catch (KeygenException e) when (e.Code is { } code && (code.Contains("SUSPENDED") || code.Contains("BANNED")))
            {
                // Kept in the store so the lock survives a restart while the cached file still verifies.
                // The server did answer, so the check is recorded as on a verified check-out.
                _stored.ServerBlockedCode = code;
                _stored.LastOnlineCheckUtc = _stored.LastSeenUtc = _clock();
                _store.Save(_stored);
                Evaluate(recordSeen: false);
                return;
            }
            if (!verified)
            {
                throw new LicenseActionException(Unverified);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Turns Keygen's refusal into a sentence that tells the user what to do.</summary>
    private static string Refusal(string? code, string detail) => code switch
    {
        "NOT_FOUND" => "That license key wasn't found. Check that you entered it exactly as in your purchase email.",
        "SUSPENDED" or "BANNED" or "LICENSE_SUSPENDED" or "LICENSE_BANNED"
            => "This license has been suspended. Please contact support@vendor-support.example.",
        "EXPIRED" => "This license has expired. Renew it or buy a license to keep scanning.",
        "TOO_MANY_MACHINES" or "MACHINE_LIMIT_EXCEEDED"
            => "This license is already in use on another computer. Deactivate it there in Settings, then try again.",
        _ => $"The license server refused this key: {detail}",
    };
}
