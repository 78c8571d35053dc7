using MelriFen.Licensing;

namespace MelriFen.Tests.Licensing;

public class LicenseEvaluatorTests
{
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly DateTimeOffset Build = Now.AddDays(-30);
    private static readonly LicensingConfig Config = LicensingConfig.NorbedexDefaults("", "http://127.0.0.1:1");

    // Hours and days are relative to Now; null leaves the field unset.
    [Theory]
    [InlineData("trial", 1.0, -1, null, false, null, 10.2, LicenseState.TrialActive, 11)]
    [InlineData("trial", 1.0, 0, null, false, null, 0.0, LicenseState.TrialExpired, null)]
    [InlineData("trial", 1.0, 0, null, false, null, null, LicenseState.Invalid, null)]
    // A clock wound back past the last check-in, or before the file was issued, comes before a suspension.
    [InlineData("trial", 48.0, 0, null, true, null, 10.0, LicenseState.ClockWrong, null)]
    [InlineData("paid", null, 1, null, false, null, null, LicenseState.ClockWrong, null)]
    [InlineData("paid", null, -1, -1, false, null, null, LicenseState.NeedsReconnect, null)]
    [InlineData("paid", null, -1, 24, true, null, null, LicenseState.Suspended, null)]
    [InlineData("trial", null, -1, null, false, "BANNED", 10.0, LicenseState.Suspended, null)]
    // The updates rule compares the build date, never the clock: an updates plan that ended
    // before this build locks it; one that ended after keeps working past its date.
    [InlineData("paid", null, -1, null, false, null, -40.0, LicenseState.UpdatesExpired, null)]
    [InlineData("paid", null, -1, null, false, null, -10.0, LicenseState.Licensed, null)]
    [InlineData("paid", null, -1, null, false, null, null, LicenseState.Licensed, null)]
    [InlineData("other", null, -1, null, false, null, 10.0, LicenseState.Invalid, null)]
    public void Decides_each_state(string policy, double? lastSeenHoursAhead, int issuedHours, int? fileExpiryHours,
        bool suspended, string? status, double? expiryDays, LicenseState expected, int? daysLeft)
    {
        var snapshot = new LicenseSnapshot(
            policy switch { "trial" => Config.TrialPolicyId, "paid" => Config.PaidPolicyId, _ => "some-other-policy" },
            Now.AddHours(issuedHours), fileExpiryHours is { } f ? Now.AddHours(f) : null, suspended, status,
            expiryDays is { } e ? Now.AddDays(e) : null, "Ada", "ada@example.test", "m1", "FP");

        var result = LicenseEvaluator.Evaluate(snapshot, "KEY-ABCDEF-123456", Config, Now, Build,
            lastSeenHoursAhead is { } h ? Now.AddHours(h) : null);

        Assert.Equal(expected, result.State);
        Assert.Equal(expected is LicenseState.TrialActive or LicenseState.Licensed, result.CanScan);
        Assert.Equal(daysLeft, result.DaysLeft);
        Assert.Equal(expected == LicenseState.Invalid ? LicenseKind.None : policy == "trial" ? LicenseKind.Trial
            : policy == "paid" ? LicenseKind.Paid : LicenseKind.None, result.Kind);
    }

    [Fact]
    public void No_file_is_not_activated()
        => Assert.Equal(LicenseState.NotActivated, LicenseEvaluator.Evaluate(null, "KEY", Config, Now, Build, null).State);
}
