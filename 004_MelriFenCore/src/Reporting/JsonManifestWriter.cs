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

    /// <summary>Null for JSON that isn't a scan manifest (no Source object); throws on a file that isn't JSON.</summary>
    public static ScanResult? Read(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        // ScanResult starts with an empty Source, so its absence is checked here, before that default fills it in.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(nameof(ScanResult.Source), out var source)
            || source.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        return root.Deserialize<ScanResult>(Json);
    }
}
