namespace MelriFen.Licensing;

/// <summary>Where the licence stands, as <see cref="LicenseEvaluator"/> and <see cref="LicenseManager"/> decide it.</summary>
public enum LicenseState
{
    NotActivated,
    TrialActive,
    TrialExpired,
    Licensed,
    /// <summary>A paid licence whose updates plan ended before this build was released.</summary>
    UpdatesExpired,
    /// <summary>The clock is behind the last check-in or the file's issue time.</summary>
    ClockWrong,
    /// <summary>The licence file's hard expiry has passed; one online check brings it back.</summary>
    NeedsReconnect,
    Suspended,
    Invalid,
    /// <summary>The server refused this licence; kept until a fresh check-out lifts it.</summary>
    LockedOut,
}

/// <summary>Which policy the licence file names; None for no file or an unknown policy.</summary>
public enum LicenseKind
{
    None,
    Trial,
    Paid,
}
