/*
 * Immutable result of license evaluation, built by LicenseEvaluator.Evaluate and by NotActivated,
 * which UI and reports read instead of re-checking. ShortText maps each State to a footer label,
 * while ReportNotice yields a PDF footer line only for an active trial or a licence with a
 * non-blank holder name, otherwise null.
 */
namespace MelriFen.Licensing;

/// <summary>The license state worked out from scanner.lic and the licensing config.</summary>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseKind Kind,
    bool CanScan,
    string Headline,
    string? Detail = null,
    int? DaysLeft = null,
    string? LicensedTo = null,
    DateTimeOffset? UpdatesUntil = null,
    string? MaskedKey = null)
{
    /// <summary>
    /// Returned when no licence file exists, so there is no masked key.
    /// </summary>
    public static LicenseStatus NotActivated() => new(LicenseState.NotActivated, LicenseKind.None, false,
        "Start a free trial or enter a license key to scan.");

    /// <summary>
    /// Goes by Kind, not State, so expired, suspended or clock-wrong trials still count as trials.
    /// </summary>
    public bool IsTrial => Kind == LicenseKind.Trial;

    /// <summary>Short status for the UI footer.</summary>
    public string ShortText => State switch
    {
        LicenseState.TrialActive => DaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {DaysLeft} days left",
        LicenseState.Licensed => "Licensed",
        LicenseState.TrialExpired => "Trial ended",
        LicenseState.NotActivated => "Not activated",
        _ => "License needs attention"
    };

    /// <summary>Notice line for PDF report footers.</summary>
    public string? ReportNotice => State switch
    {
        LicenseState.TrialActive => "Trial version, for evaluation only",
        LicenseState.Licensed when !string.IsNullOrWhiteSpace(LicensedTo) => $"Licensed to {LicensedTo}",
        _ => null
    };
}
