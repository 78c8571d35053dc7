/*
 * Runs LicenseManager against a LicensingStandIn server that refuses every request, with its
 * LicenseStore in a temp folder. The tests check that each refusal ends in a user message or a
 * return to NotActivated, with no licence file left behind. Each test calls Initialize first.
 * Tests that need a stored licence write it with a separate LicenseStore beforehand.
 */
using MelriFen.Licensing;
using MelriFen.Stubs;

namespace MelriFen.Tests.Licensing;

/// <summary>The manager against the licence server stand-in, which refuses everything.</summary>
public sealed class LicenseManagerStandInTests : IDisposable
{
    private readonly LicensingStandIn _server = LicensingStandIn.Start(0);
    private readonly string _folder = Directory.CreateTempSubdirectory("melrifen-lic-").FullName;
    private readonly HttpClient _http = new();
    private readonly LicenseManager _manager;

    public LicenseManagerStandInTests()
    {
        // The API base URL is set to the server's address too, so every call goes to
        // LicensingStandIn.
        var config = LicensingConfig.NorbedexDefaults("", _server.BaseUrl) with { ApiBaseUrl = _server.BaseUrl };
        _manager = new LicenseManager(config, new LicenseStore(_folder), _http, DateTimeOffset.UtcNow, fingerprint: "FP");
    }

    private string StoreFile => Path.Combine(_folder, "license.json");

    [Fact]
    public async Task A_refused_trial_or_key_ends_in_a_message_for_the_user()
    {
        _manager.Initialize();
        // The email is passed with surrounding spaces, and the message must show it trimmed.
        var trial = await Assert.ThrowsAsync<LicenseActionException>(() => _manager.StartTrialAsync(" ada@example.test ", false));
        Assert.Contains("can't be started for ada@example.test", trial.Message);

        var key = await Assert.ThrowsAsync<LicenseActionException>(() => _manager.ActivateKeyAsync("ABCD-1234-EFGH"));
        Assert.Contains("wasn't found", key.Message);
        Assert.Equal(LicenseState.NotActivated, _manager.Status.State);
        // A refused trial or key leaves no licence file written.
        Assert.False(File.Exists(StoreFile));
    }

    [Fact]
    public async Task Refresh_and_deactivate_with_nothing_stored_stay_not_activated()
    {
        _manager.Initialize();
        await _manager.RefreshAsync();
        await _manager.DeactivateAsync();
        Assert.Equal(LicenseState.NotActivated, _manager.Status.State);
        Assert.Null(_manager.LastOnlineCheck);
    }

    [Fact]
    public async Task A_machine_gone_from_the_server_clears_the_stored_key_with_a_notice()
    {
        // Written before Initialize so the manager loads it; with only the key and machine set, a
        // refresh is due.
        new LicenseStore(_folder).Save(new StoredLicense { LicenseKey = "ABCD-1234-EFGH", MachineId = "m1" });
        _manager.Initialize();
        Assert.True(_manager.RefreshDue);

        // The refused refresh is read as the activation being removed, so the stored file is
        // deleted and no further refresh is due.
        await _manager.RefreshAsync();
        Assert.Equal(LicenseState.NotActivated, _manager.Status.State);
        Assert.Contains("activation was removed", _manager.Status.Detail);
        Assert.False(File.Exists(StoreFile));
        Assert.False(_manager.RefreshDue);
    }

    [Fact]
    public void A_corrupt_store_loads_as_not_activated()
    {
        // The JSON is cut off mid-string, and loading it must give NotActivated rather than throw.
        File.WriteAllText(StoreFile, "{ \"LicenseKey\": \"ABCD-1234-EF");
        _manager.Initialize();
        Assert.Equal(LicenseState.NotActivated, _manager.Status.State);
        Assert.False(_manager.Status.CanScan);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }
}
