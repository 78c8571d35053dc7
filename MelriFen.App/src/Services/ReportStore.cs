using MelriFen.Reporting;

namespace MelriFen.App.Services;

/// <summary>
/// HtmlPath is the manifest path with an .html extension. The file itself may not exist.
/// </summary>
public sealed record HistoryItem(
    string Source, string SourceType, DateTimeOffset ScannedAt, int Score, string Rating,
    string JsonPath, string HtmlPath)
{
    /// <summary>Shown in the user's own time zone; the report manifest keeps UTC.</summary>
    public string ScannedText =>
        ScannedAt.ToLocalTime().ToString("MMM d, yyyy  h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
}

public static class ReportStore
{
    /// <summary>
    /// Past scans. Read from every folder History can show, so older reports
    /// remain available no matter which output folder is active today. Sidecar
    /// manifests are the source of scan truth; reports without one are not
    /// listed.
    /// </summary>
    public static List<HistoryItem> List(IEnumerable<string> folders) =>
        folders.SelectMany(f => List(f))
               .DistinctBy(i => i.JsonPath, StringComparer.OrdinalIgnoreCase)
               .OrderByDescending(i => i.ScannedAt)
               .ToList();

    /// <summary>Past scans in one folder, newest first.</summary>
    public static List<HistoryItem> List(string folder)
    {
        var items = new List<HistoryItem>();
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(folder)) return items;

        // Reads only the top level, not subfolders.
        foreach (var jsonPath in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                var result = JsonManifestWriter.Read(jsonPath);
                // JSON that parses but has no Source is not a scan manifest and is skipped.
                if (result?.Source is null) continue;
                items.Add(new HistoryItem(
                    result.Source.SourceName, result.Source.SourceType,
                    result.ScannedAtUtc, result.OverallScore, result.Rating,
                    jsonPath, Path.ChangeExtension(jsonPath, ".html")));
            }
            catch
            {
                // A file that is not a readable scan manifest is simply skipped.
            }
        }
        // Each folder is sorted here, and the multi-folder List sorts again after merging and
        // removing duplicate manifest paths.
        return items.OrderByDescending(i => i.ScannedAt).ToList();
    }
}
