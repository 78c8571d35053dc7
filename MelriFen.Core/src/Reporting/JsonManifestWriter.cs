using System.Text.Json;
using System.Text.Json.Serialization;
using MelriFen.Core;

namespace MelriFen.Reporting;

/// <summary>
/// The manifest beside each HTML report: the whole scan result, so History can list it and open
/// its results page again.
/// </summary>
public static class JsonManifestWriter
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static void Write(ScanResult result, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(result, Json));

    /// <summary>
    /// Null for a file holding JSON null; other JSON that isn't a manifest reads with no Source,
    /// which ReportStore skips. Throws on a file that isn't JSON.
    /// </summary>
    public static ScanResult? Read(string path) =>
        JsonSerializer.Deserialize<ScanResult>(File.ReadAllText(path), Json);
}
