using System.Globalization;

namespace MelriFen.Licensing;

/// <summary>
/// Turns a parsed scanner.lic + the licensing config into a UI status. Pure logic — no
/// I/O — so it can be tested against fixture files.
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>Slack for a clock that's a little wrong (a trial start stamped fractionally after "now").</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);

    /// <summary>
    /// Checks run in a fixed order: clock, hard file expiry, suspension, then policy. A wound-back
    /// clock or expired file is reported before any suspension or trial expiry.
    /// </summary>
    public static LicenseStatus Evaluate(LicenseSnapshot? license, string? licenseKey,
        LicensingConfig config, DateTimeOffset now, DateTimeOffset buildDate, DateTimeOffset? lastSeen)
    {
        // No parsed licence file means never activated, not invalid.
        if (license is null) return LicenseStatus.NotActivated();

        var masked = Mask(licenseKey);
        // Any policy id other than the two configured ones falls through to Invalid below.
        var kind = license.PolicyId == config.TrialPolicyId ? LicenseKind.Trial
                 : license.PolicyId == config.PaidPolicyId ? LicenseKind.Paid
                 : LicenseKind.None;

        // A clock meaningfully behind the last check-in, or before the file was issued, is a
        // machine problem — it's how trials get stretched. Not a licensing decision, but we
        // say so instead of silently expiring a licence.
        if ((lastSeen is { } seen && now < seen - ClockTolerance) || now < license.FileIssued - TimeSpan.FromMinutes(5))
            return new LicenseStatus(LicenseState.ClockWrong, kind, false,
                "Your computer's date and time look wrong.",
                "Correct the date and time in Windows settings, then restart Norbedex Scanner.",
                MaskedKey: masked);

        // Grace covers offline use, but not forever: past the file's hard expiry the app
        // needs one successful check-in.
        if (license.FileExpiry is { } hardExpiry && now > hardExpiry)
            return new LicenseStatus(LicenseState.NeedsReconnect, kind, false,
                "Norbedex Scanner needs to check your license.",
                "Connect to the internet once and restart the app. Your license and reports are safe.",
                MaskedKey: masked);

        // Either the flag or the raw status string is enough to block scanning.
        if (license.Suspended || license.Status is "SUSPENDED" or "BANNED")
            return new LicenseStatus(LicenseState.Suspended, kind, false,
                "This license has been suspended.",
                "Please contact support@vendor-support.example.",
                MaskedKey: masked);

        switch (kind)
        {
            case LicenseKind.Trial:
            {
                // No expiry means a bad server document — never hand out unlimited trial use.
                if (license.Expiry is not { } trialEnd) return Invalid(masked);
                // The end instant itself counts as expired.
                if (now >= trialEnd)
                    return new LicenseStatus(LicenseState.TrialExpired, kind, false,
                        $"Your free trial ended on {Format(trialEnd)}.",
                        "Buy a license to keep scanning. Your history and past reports are still available.",
                        MaskedKey: masked);
                // Ceiling counts a part day as a whole one, e.g. 30.2 days left shows 31, and the
                // floor of 1 keeps a few minutes left from showing 0.
                var days = Math.Max(1, (int)Math.Ceiling((trialEnd - now).TotalDays));
                return new LicenseStatus(LicenseState.TrialActive, kind, true,
                    days == 1 ? "Free trial: 1 day left." : $"Free trial: {days} days left.",
                    "Reports are marked as trial reports until you activate a license.",
                    DaysLeft: days, MaskedKey: masked);
            }

            case LicenseKind.Paid:
            {
                var name = license.Name;
                // A paid licence with no expiry has no updates limit, so any build is allowed.
                if (license.Expiry is not { } updatesUntil)
                    return new LicenseStatus(LicenseState.Licensed, kind, true, "Licensed.", LicensedTo: name, MaskedKey: masked);

                // The updates rule: the license keeps working forever, and a version
                // released on or before your updates-until date stays usable forever — the
                // build date is how we know which. The client compares the build date,
                // never the system clock, so backdating your computer changes nothing.
                if (buildDate > updatesUntil)
                    return new LicenseStatus(LicenseState.UpdatesExpired, kind, false,
                        $"Your updates plan ended on {Format(updatesUntil)}, before this version was released.",
                        "Renew updates to use this version, or reinstall a version released before that date.",
                        UpdatesUntil: updatesUntil, MaskedKey: masked, LicensedTo: name);

                // Past the updates date the build still runs, since the build-date check above
                // already passed; only the wording changes.
                var detail = now > updatesUntil
                    ? $"Updates ended on {Format(updatesUntil)}. This version keeps working; renew to get newer versions."
                    : $"Updates included until {Format(updatesUntil)}.";
                return new LicenseStatus(LicenseState.Licensed, kind, true, "Licensed.", detail,
                    UpdatesUntil: updatesUntil, LicensedTo: name, MaskedKey: masked);
            }

            // Covers LicenseKind.None from an unknown policy id.
            default:
                return Invalid(masked);
        }
    }

    /// <summary>
    /// Always reports LicenseKind.None, whatever policy the file carried, so IsTrial is false here.
    /// </summary>
    private static LicenseStatus Invalid(string? masked) => new(
        LicenseState.Invalid, LicenseKind.None, false,
        "This license isn't valid for Norbedex Scanner.",
        "Check the key, or contact support@vendor-support.example.",
        MaskedKey: masked);

    /// <summary>Never log or echo a whole key — support needs the tail, not the secret.</summary>
    public static string? Mask(string? key)
    {
        // Whitespace-only or missing keys give null, so the UI shows no key at all.
        if (string.IsNullOrWhiteSpace(key)) return null;
        var k = key.Trim();
        // Long keys always show eight dots plus the last six characters, hiding their real length;
        // keys of six or fewer are fully dotted, e.g. "ABC" becomes "•••".
        return k.Length <= 6 ? new string('•', k.Length) : new string('•', 8) + k[^6..];
    }

    /// <summary>
    /// Uses the user's local time zone and culture, so the shown day can differ from the UTC date.
    /// </summary>
    private static string Format(DateTimeOffset d) =>
        d.ToLocalTime().ToString("MMMM d, yyyy", CultureInfo.CurrentCulture);
}
