using MelriFen.Core;

namespace MelriFen.App.Services;

/// <summary>Loads and saves the scoring set that the Scoring Rule Console edits.</summary>
public static class ScoringStore
{
    public static ScoringOptions Load()
    {
        // Any failure loading the file falls back to a new ScoringOptions.
        try { return ScoringOptions.Load(AppPaths.ScoringFile); }
        catch { return new ScoringOptions(); }
    }

    public static void Save(ScoringOptions options) => options.Save(AppPaths.ScoringFile);
}
