/*
 * Scores synthetic profiles with a RuleSet that returns fixed findings, so only ScoringEngine's
 * arithmetic is tested. That covers dimension scores, the weighted overall, the gate, and saving
 * options to JSON. Options sets every dimension weight to 1 except Quality, so each test can
 * weight that one dimension up or leave it out.
 */
using MelriFen.Core;
using MelriFen.Core.Rules;

namespace MelriFen.Tests.Core;

public class ScoringTests
{
    private static SourceProfile Source(int tables) =>
        new() { Tables = Enumerable.Range(1, tables).Select(i => new TableProfile { Name = $"T{i}" }).ToList() };

    /// <summary>
    /// The single rule ignores the profile and yields the same findings on every evaluation.
    /// </summary>
    private static RuleSet Fixed(params Finding[] findings) => new([_ => findings]);

    private static Finding High(Dimension d) => new(Severity.High, d, "T1", "x");

    private static ScoringOptions Options(double steepness = 1, int gate = 0, double qualityWeight = 1) => new()
    {
        Steepness = steepness,
        GateThreshold = gate,
        DimensionWeights = Enum.GetValues<Dimension>().ToDictionary(d => d, d => d == Dimension.Quality ? qualityWeight : 1),
    };

    // One High finding is 10 points: spread over two tables it counts half, a steeper curve counts double.
    [Theory]
    [InlineData(1, 1, 61)]
    [InlineData(2, 1, 78)]
    [InlineData(1, 2, 37)]
    public void DimensionScore_FallsWithWeightPerTableAndSteepness(int tables, double steepness, int expected)
    {
        var result = ScoringEngine.Score(Source(tables), Fixed(High(Dimension.Quality)), Options(steepness));
        // Quality is read as DimensionScores[0], so the list is expected to start with it; every
        // other dimension has no findings and must score 100 with a count of 0.
        Assert.Equal(new DimensionScore(Dimension.Quality, expected, 1), result.DimensionScores[0]);
        Assert.All(result.DimensionScores.Skip(1), d => Assert.Equal((100, 0), (d.Score, d.FindingCount)));
    }

    [Theory]
    [InlineData(3, 85, "Ready")]   // (61 * 3 + 5 * 100) / 8
    [InlineData(0, 100, "Ready")]  // a weight of 0 leaves the dimension out
    public void Overall_IsTheWeightedAverage(double qualityWeight, int expected, string rating)
    {
        var result = ScoringEngine.Score(Source(1), Fixed(High(Dimension.Quality)), Options(qualityWeight: qualityWeight));
        Assert.Equal((expected, rating, (string?)null), (result.OverallScore, result.Rating, result.RatingNote));
    }

    [Theory]
    [InlineData(1, 50, "Needs work", "Quality scored below 50")]
    [InlineData(0, 100, "Ready", null)] // an unweighted dimension can't hold the score down
    public void Gate_CapsTheOverallScore(double qualityWeight, int expected, string rating, string? note)
    {
        // Four High findings bring Quality down to 14, well under the gate of 50.
        var findings = Enumerable.Repeat(High(Dimension.Quality), 4).ToArray(); // Quality 14
        // When Quality is weighted, the gate caps the overall score at 50, rated Needs work, with
        // a note naming Quality. With a weight of 0, the other dimensions' 100 stands.
        var result = ScoringEngine.Score(Source(1), Fixed(findings), Options(gate: 50, qualityWeight: qualityWeight));
        Assert.Equal((expected, rating), (result.OverallScore, result.Rating));
        if (note is null) Assert.Null(result.RatingNote);
        else Assert.StartsWith(note, result.RatingNote);
    }

    [Fact]
    public void Options_SaveAndLoad()
    {
        // A fresh subfolder means Load first finds no file, and Save must create the folder
        // itself.
        var path = Path.Combine(Path.GetTempPath(), $"melrifen-scoring-{Guid.NewGuid():N}", "scoring.json");
        Assert.Equal(40, ScoringOptions.Load(path).GateThreshold); // missing file: the defaults
        var options = Options(steepness: 2.5, gate: 70, qualityWeight: 3);
        options.SeverityWeights[Severity.High] = 12;
        options.Save(path);
        // Dimension weights are written keyed by their enum name.
        Assert.Contains("\"Quality\": 3", File.ReadAllText(path));

        var loaded = ScoringOptions.Load(path);
        Assert.Equal((2.5, 70, 12.0), (loaded.Steepness, loaded.GateThreshold, loaded.SeverityWeights[Severity.High]));
        Assert.Equal(options.DimensionWeights, loaded.DimensionWeights);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }
}
