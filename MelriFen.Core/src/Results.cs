namespace MelriFen.Core;

public enum Severity { Low, Medium, High }

public enum Dimension { Quality, Structure, Meaning, Sensitivity, Freshness, Reachability }

public sealed record Finding(Severity Severity, Dimension Dimension, string Target, string Message);

public sealed record DimensionScore(Dimension Dimension, int Score, int FindingCount);

/// <summary>A scored scan: what the reports and the results page show.</summary>
public sealed class ScanResult
{
    /// <summary>Null only in a JSON file that isn't a scan manifest.</summary>
    public SourceProfile Source { get; set; } = null!;
    public DateTimeOffset ScannedAtUtc { get; set; }
    public int OverallScore { get; set; }
    public string Rating { get; set; } = "";
    public string? RatingNote { get; set; }
    public List<DimensionScore> DimensionScores { get; set; } = [];
    public List<Finding> Findings { get; set; } = [];
    public bool IsTrial { get; set; }
    public string? LicenseNotice { get; set; }
}
