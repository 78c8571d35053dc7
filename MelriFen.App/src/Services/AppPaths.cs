namespace MelriFen.App.Services;

/// <summary>Where the app keeps its own settings and reports.</summary>
public static class AppPaths
{
    /// <summary>
    /// Per-user roaming AppData. AppSettings.Save creates this folder before writing.
    /// </summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Norbedex Analytics", "Scanner");

    /// <summary>Where reports are saved unless the user picks another folder.</summary>
    public static string DefaultReportsFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MelriFen", "Reports");

    /// <summary>
    /// Both files live in DataFolder and are computed on each access.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public static string ScoringFile => Path.Combine(DataFolder, "scoring.json");
}
