namespace MelriFen.App.Services;

/// <summary>
/// A handful of constants the shell and the about page both need, gathered up so the copy
/// cannot drift apart.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Compile-time constants are copied into callers, so changing one needs callers rebuilt.
    /// </summary>
    public const string Company = "Example Software";
    public const string Website = "https://example-software.example";
    public const string SupportEmail = "support@example-software.example";
}
