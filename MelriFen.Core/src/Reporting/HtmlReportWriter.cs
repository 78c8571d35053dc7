using System.Globalization;
using System.Net;
using System.Text;
using MelriFen.Core;

namespace MelriFen.Reporting;

/// <summary>
/// Writes the report as one self-contained HTML page (inline CSS, no scripts), so it opens,
/// prints and mails as a single file. Every value from the source is HTML-encoded: names and
/// messages come from the scanned data.
/// </summary>
public static class HtmlReportWriter
{
    private const string Style = """
        body{font-family:Segoe UI,Arial,sans-serif;margin:2em auto;max-width:60em;color:#222}
        h1{margin-bottom:.2em}h2{margin-top:1.6em;border-bottom:1px solid #ccc}
        table{border-collapse:collapse;width:100%}th,td{text-align:left;padding:.3em .6em;border-bottom:1px solid #eee;vertical-align:top}
        .score{font-size:3em;font-weight:bold}.muted{color:#666}.High{color:#b00020}.Medium{color:#a15c00}.Low{color:#555}
        .trial{border:2px solid #b00020;color:#b00020;padding:.5em;font-weight:bold;text-align:center}
        """;

    /// <summary>
    /// Encoding.UTF8 writes a byte order mark, and the page also declares utf-8. An existing file
    /// is overwritten.
    /// </summary>
    public static void Write(ScanResult result, string path) => File.WriteAllText(path, Render(result), Encoding.UTF8);

    /// <summary>
    /// Invariant culture makes numbers and dates read the same on any machine; null becomes an
    /// empty cell.
    /// </summary>
    private static string E(object? value) =>
        WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Every cell value is encoded through E, so names from the source show as text, not markup.
    /// </summary>
    private static void Row(StringBuilder sb, string cell, params object?[] values) =>
        sb.Append("<tr>").AppendJoin("", values.Select(v => $"<{cell}>{E(v)}</{cell}>")).Append("</tr>\n");

    private static string Render(ScanResult r)
    {
        var s = r.Source;
        var sb = new StringBuilder();
        sb.Append($"<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>AI data readiness: {E(s.SourceName)}</title>\n");
        sb.Append($"<style>{Style}</style></head><body>\n");
        // The banner is the first thing in the body, so it sits at the top of the page.
        if (r.IsTrial) sb.Append("<div class=\"trial\">TRIAL VERSION REPORT</div>\n");
        sb.Append($"<h1>AI data readiness: {E(s.SourceName)}</h1>\n");
        sb.Append($"<p class=\"muted\">{E(s.SourceType)}, scanned {E(r.ScannedAtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))} UTC</p>\n");

        sb.Append($"<p><span class=\"score\">{r.OverallScore}</span> / 100 &middot; <strong>{E(r.Rating)}</strong></p>\n");
        if (r.RatingNote is not null) sb.Append($"<p>{E(r.RatingNote)}</p>\n");

        sb.Append("<h2>Areas</h2>\n<table>\n");
        Row(sb, "th", "Area", "Score", "Findings");
        foreach (var d in r.DimensionScores) Row(sb, "td", d.Dimension, d.Score, d.FindingCount);
        sb.Append("</table>\n");

        sb.Append($"<h2>Findings ({r.Findings.Count})</h2>\n");
        if (r.Findings.Count == 0) sb.Append("<p>No findings.</p>\n");
        else
        {
            sb.Append("<table>\n");
            Row(sb, "th", "Severity", "Area", "Where", "What to do");
            // Severity is also the cell's class, which picks up the High, Medium and Low colours
            // defined in Style.
            foreach (var f in r.Findings)
                sb.Append($"<tr><td class=\"{f.Severity}\">{E(f.Severity)}</td><td>{E(f.Dimension)}</td><td>{E(f.Target)}</td><td>{E(f.Message)}</td></tr>\n");
            sb.Append("</table>\n");
        }

        sb.Append($"<h2>Tables ({s.Tables.Count})</h2>\n<table>\n");
        Row(sb, "th", "Table", "Rows", "Columns", "Key", "Sampled", "Problem");
        // N0 with invariant culture groups digits, e.g. 12345 shows as 12,345.
        foreach (var t in s.Tables)
            Row(sb, "td", t.FullName, t.RowCount.ToString("N0", CultureInfo.InvariantCulture), t.Columns.Count,
                t.HasPrimaryKey ? "Yes" : "No", t.SampledRows, t.ProfilingError);
        sb.Append("</table>\n");

        // Only sources that can tell whether they're encrypted at rest report protection at all.
        if (s.EncryptedAtRest is { } atRest)
        {
            // Reached only when EncryptedAtRest has a value. Access profiles leave it null, so
            // they skip this whole section.
            sb.Append("<h2>Protection</h2>\n");
            sb.Append($"<p>Encryption at rest: {(atRest ? "On" : "Off")}. Database-wide UNMASK: {E(s.UnmaskPrincipals.Count == 0 ? "none granted" : string.Join(", ", s.UnmaskPrincipals))}.</p>\n");
            var protectedColumns = s.Tables.SelectMany(t => t.Columns
                .Where(c => c.Protections.Count > 0 || c.SensitivityLabel is not null)
                .Select(c => (Table: t, Column: c))).ToList();
            if (protectedColumns.Count > 0)
            {
                sb.Append("<table>\n");
                Row(sb, "th", "Column", "Protection", "Strength", "UNMASK on column");
                foreach (var (t, c) in protectedColumns)
                    Row(sb, "td", $"{t.FullName}.{c.Name}", ProtectionInfo.Describe(c), ProtectionInfo.StrengthOf(c), string.Join(", ", c.UnmaskPrincipals));
                sb.Append("</table>\n");
            }
            else sb.Append("<p>No column is encrypted, masked or labelled.</p>\n");
        }

        if (r.LicenseNotice is not null) sb.Append($"<p class=\"muted\">{E(r.LicenseNotice)}</p>\n");
        sb.Append("</body></html>\n");
        return sb.ToString();
    }
}
