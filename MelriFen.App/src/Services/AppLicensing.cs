using System.Net.Http;
using System.Reflection;
using MelriFen.Licensing;

namespace MelriFen.App.Services;

/// <summary>
/// Wires the shared licensing library into the app. The keygen environment
/// and the licensing endpoint are read from the assembly's AssemblyMetadata.
/// </summary>
public static class AppLicensing
{
    /// <summary>
    /// Bump when the EULA text changes in a way that requires everyone to
    /// see and accept it again.
    /// </summary>
    public const int CurrentEulaVersion = 1;

    /// <summary>
    /// The HTTP client the license manager uses, with a short timeout so a
    /// slow connection can't pin the dialog.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Declared after Http on purpose: static initializers run in textual order, so Create sees
    /// Http already built. Create runs once, on first use of the class.
    /// </summary>
    public static LicenseManager Manager { get; } = Create();

    private static LicenseManager Create()
    {
        var assembly = typeof(AppLicensing).Assembly;
        string Meta(string key) => assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(i => i.Key == key)?.Value ?? "";

        var environment = Meta("KeygenEnvironment");
        var url = Meta("LicensingServiceUrl");
        // A missing or unparsable BuildDate falls back to the current time, and a date with no
        // offset is read as UTC.
        var build = DateTimeOffset.TryParse(Meta("BuildDate"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var bd)
            ? bd : DateTimeOffset.UtcNow;

        // ParseAdd appends, so this relies on Create running once. ToString(3) gives three parts,
        // e.g. "2.1.0".
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"MelriFen/{assembly.GetName().Version?.ToString(3) ?? "0"}");
        return new LicenseManager(
            LicensingConfig.NorbedexDefaults(environment, url),
            new LicenseStore(AppPaths.DataFolder),
            Http,
            build);
    }
}
