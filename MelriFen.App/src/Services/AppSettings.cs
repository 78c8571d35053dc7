using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelriFen.App.Services;

/// <summary>Everything the interface remembers between launches. No secrets in here.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Load and Save share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string LastServer { get; set; } = "";
    public string LastDatabase { get; set; } = "";
    public bool UseWindowsAuth { get; set; } = true;
    public bool TrustCertificate { get; set; } = true;
    public string AccessProvider { get; set; } = "Microsoft.ACE.OLEDB.12.0";
    public int SampleSize { get; set; } = 1000;
    public string OutputFolder { get; set; } = "";
    /// <summary>Whether the output folder is shown and reused next launch. Off by
    /// default, so a fresh launch always falls back to the default folder.</summary>
    public bool RememberOutputFolder { get; set; }

    /// <summary>Report folders the user has chosen before, newest first, shown in
    /// the History folder box. The current output folder is added on each scan.</summary>
    public List<string> ReportFolders { get; set; } = new();

    /// <summary>
    /// Puts a folder at the front of the known report folders, dropping an
    /// earlier entry for it and keeping at most 25.
    /// </summary>
    public void AddReportFolder(string folder)
    {
        // Trimming first makes "D:\R " and "D:\R" one entry, and a blank folder adds nothing.
        folder = folder.Trim();
        if (folder.Length == 0) return;
        // Removing before inserting moves an existing entry to the front instead of duplicating
        // it. The match ignores case, as Windows paths do.
        ReportFolders.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
        ReportFolders.Insert(0, folder);
        // Keeps the 25 newest. With 26 entries, the single oldest at index 25 is removed.
        if (ReportFolders.Count > 25) ReportFolders.RemoveRange(25, ReportFolders.Count - 25);
    }

    /// <summary>
    /// Folders History should read: the default Reports folder, the current one,
    /// and every folder the user has chosen, without duplicates.
    /// </summary>
    public IEnumerable<string> HistoryFolders() => new[] { AppPaths.DefaultReportsFolder, OutputFolder }
        .Concat(ReportFolders)
        .Where(f => !string.IsNullOrWhiteSpace(f))
        .Select(f => f.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The EULA version the user last accepted.</summary>
    public int AcceptedEulaVersion { get; set; }

    /// <summary>Where a scan actually lands: the chosen folder, or Documents\MelriFen\Reports when none is chosen.</summary>
    public static string EffectiveFolder(string? typed) =>
        string.IsNullOrWhiteSpace(typed) ? AppPaths.DefaultReportsFolder : typed.Trim();

    /// <summary>
    /// Any read or parse failure gives defaults, and a file holding JSON null also gives defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Json) ?? new();
                // A previously saved output folder becomes a known report folder
                // rather than a pre-filled value, so start it cleared.
                if (!loaded.RememberOutputFolder && !string.IsNullOrWhiteSpace(loaded.OutputFolder))
                {
                    // This must run before the clear below, or the folder is lost.
                    loaded.AddReportFolder(loaded.OutputFolder);
                    loaded.OutputFolder = "";
                }
                return loaded;
            }
        }
        catch
        {
            // A damaged settings file must never stop the app from opening.
        }
        return new AppSettings();
    }

    public void Save()
    {
        // This is needed on the first save, and it does nothing if the folder already exists.
        // Write errors are not caught here.
        Directory.CreateDirectory(AppPaths.DataFolder);
        File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, Json));
    }
}
