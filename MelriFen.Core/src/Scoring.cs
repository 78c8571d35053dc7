using System.Text.Json;
using System.Text.Json.Serialization;
using MelriFen.Core.Rules;

namespace MelriFen.Core;

/// <summary>How findings turn into scores: the settings page edits these, the engine reads them.</summary>
public sealed class ScoringOptions
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Points one finding of each severity takes off its dimension.</summary>
    public Dictionary<Severity, double> SeverityWeights { get; set; } = new()
    {
        [Severity.Low] = 2,
        [Severity.Medium] = 5,
        [Severity.High] = 10,
    };

    /// <summary>How much each dimension counts in the overall score; 0 leaves it out.</summary>
    public Dictionary<Dimension, double> DimensionWeights { get; set; } = new()
    {
        [Dimension.Quality] = 1,
        [Dimension.Structure] = 1,
        [Dimension.Meaning] = 1,
        [Dimension.Sensitivity] = 1,
        [Dimension.Freshness] = 1,
        [Dimension.Reachability] = 1,
    };

    /// <summary>How fast a dimension's score falls as its findings add up; above 0.</summary>
    public double Steepness { get; set; } = 1;

    /// <summary>A weighted dimension scoring below this holds the overall score at it (0-100).</summary>
    public int GateThreshold { get; set; } = 40;

    /// <summary>A missing file gives the defaults; a file that can't be read throws.</summary>
    public static ScoringOptions Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<ScoringOptions>(File.ReadAllText(path), Json) ?? new() : new();

    public void Save(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}

/// <summary>Runs the rules over a profile and scores what they find.</summary>
public static class ScoringEngine
{
    /// <summary>At steepness 1, this many weight points per table take a dimension to about 37.</summary>
    private const double PointsScale = 20;

    public static ScanResult Score(SourceProfile profile, RuleSet rules, ScoringOptions options)
    {
        var findings = rules.Evaluate(profile).ToList();
        // Points are counted per table, so a large source isn't marked down for its size alone.
        var tables = Math.Max(1, profile.Tables.Count);

        var dimensions = Enum.GetValues<Dimension>().Select(d =>
        {
            var mine = findings.Where(f => f.Dimension == d).ToList();
            var points = mine.Sum(f => options.SeverityWeights.GetValueOrDefault(f.Severity)) / tables;
            var score = (int)Math.Round(100 * Math.Exp(-options.Steepness * points / PointsScale));
            return new DimensionScore(d, score, mine.Count);
        }).ToList();

        var weighted = dimensions.Where(s => options.DimensionWeights.GetValueOrDefault(s.Dimension) > 0).ToList();
        var totalWeight = weighted.Sum(s => options.DimensionWeights[s.Dimension]);
        // With no weight set anywhere every dimension counts the same rather than dividing by 0.
        var overall = totalWeight > 0
            ? (int)Math.Round(weighted.Sum(s => s.Score * options.DimensionWeights[s.Dimension]) / totalWeight)
            : (int)Math.Round(dimensions.Average(s => s.Score));

        string? note = null;
        var gated = weighted.Where(s => s.Score < options.GateThreshold).Select(s => s.Dimension.ToString()).ToList();
        if (gated.Count > 0)
        {
            overall = Math.Min(overall, options.GateThreshold);
            note = $"{string.Join(", ", gated)} scored below {options.GateThreshold}, " +
                   $"so the overall score is held at {options.GateThreshold} or less until {(gated.Count == 1 ? "it improves" : "they improve")}.";
        }

        return new ScanResult
        {
            Source = profile,
            ScannedAtUtc = DateTimeOffset.UtcNow,
            OverallScore = overall,
            Rating = RatingFor(overall),
            RatingNote = note,
            DimensionScores = dimensions,
            Findings = findings.OrderByDescending(f => f.Severity).ToList(),
        };
    }

    private static string RatingFor(int score) => score switch
    {
        >= 85 => "Ready",
        >= 70 => "Nearly ready",
        >= 50 => "Needs work",
        _ => "Not ready",
    };
}
