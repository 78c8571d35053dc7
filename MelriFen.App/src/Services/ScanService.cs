using MelriFen.Core;
using MelriFen.Core.Rules;
using MelriFen.Reporting;

namespace MelriFen.App.Services;

/// <summary>The result of a finished scan together with the report files it wrote.</summary>
public sealed record ScanOutcome(ScanResult Result, string HtmlPath, string JsonPath);

/// <summary>
/// Runs a scan off the UI thread and writes the HTML report and the JSON
/// manifest beside it. The connector is built by the caller because each
/// source type takes different settings.
/// </summary>
public static class ScanService
{
    /// <summary>
    /// If ct is already cancelled, Task.Run cancels the task without running the scan.
    /// </summary>
    public static Task<ScanOutcome> RunAsync(ISourceConnector connector, ScanOptions options,
        ScoringOptions scoring, string outputFolder, CancellationToken ct)
        => Task.Run(async () =>
        {
            var profile = await connector.ProfileAsync(options, ct);
            // Stops a cancelled scan before it scores or writes any files.
            ct.ThrowIfCancellationRequested();

            options.Progress?.Report("Scoring");
            var result = ScoringEngine.Score(profile, RuleSet.Default, scoring);
            // Read at scan time, so the report carries the licence state current when it was
            // written.
            var status = AppLicensing.Manager.Status;
            result.IsTrial = status.IsTrial;
            result.LicenseNotice = status.ReportNotice;

            options.Progress?.Report("Writing the report");
            Directory.CreateDirectory(outputFolder);
            // Local time to the second. The HTML and JSON share this base name, which ReportStore
            // relies on to pair them.
            var baseName = $"{SafeFileName(profile.SourceName)}-{DateTime.Now:yyyyMMdd-HHmmss}";
            var html = Path.Combine(outputFolder, baseName + ".html");
            var json = Path.Combine(outputFolder, baseName + ".json");
            HtmlReportWriter.Write(result, html);
            JsonManifestWriter.Write(result, json);

            return new ScanOutcome(result, html, json);
        }, ct);

    /// <summary>File names cannot carry path separators, and a server or
    /// UNC-path name can carry any of them.</summary>
    private static string SafeFileName(string name)
    {
        // Example: a source named "srv\inst" becomes "srv_inst".
        var invalid = Path.GetInvalidFileNameChars()
            .Concat(new[] { '/', '\\' }).ToHashSet();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
