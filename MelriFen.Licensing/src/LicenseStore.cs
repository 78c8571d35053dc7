using System.Text.Json;

namespace MelriFen.Licensing;

/// <summary>
/// The local record of the key and of what the server said about it. Not a document to
/// trust (scanner.lic is the signed one); it caches the key in a convenient place and
/// keeps the anti-rollover records — the last time a real check-in succeeded, the last
/// clock value seen, and any hard "blocked" answer — since those must survive in *some*
/// writable place.
/// </summary>
public sealed class StoredLicense
{
    public string? LicenseKey { get; set; }

    /// <summary>The machine this key was accepted for.</summary>
    public string? MachineId { get; set; }

    /// <summary>
    /// Kept as a string and not checked here; scanner.lic holds the signed copy.
    /// </summary>
    public string? Certificate { get; set; }

    /// <summary>The last time a signed response from keygen.sh was accepted.</summary>
    public DateTimeOffset? LastOnlineCheckUtc { get; set; }

    /// <summary>Highest clock value ever observed — lets us detect a wound-back clock.</summary>
    public DateTimeOffset? LastSeenUtc { get; set; }

    /// <summary>Keygen's own answer, replayed offline when "server says no" should keep saying no.</summary>
    public string? ServerBlockedCode { get; set; }
}

/// <summary>Writes license.json with a temp-file-plus-move so a crash never leaves it half-written.</summary>
public sealed class LicenseStore(string folder)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private string FilePath => Path.Combine(folder, "license.json");

    /// <summary>
    /// Never throws on read or parse failure; callers always get an object, possibly empty.
    /// </summary>
    public StoredLicense Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and is replaced by an empty record.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(FilePath), Json) ?? new StoredLicense()
                : new StoredLicense();
        }
        catch
        {
            // A corrupt file is not worth crashing over; the next activation rewrites it.
            return new StoredLicense();
        }
    }

    public void Save(StoredLicense license)
    {
        Directory.CreateDirectory(folder);
        // The temp file sits beside the target so the move stays on one volume.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(license, Json));
        // Overwrite replaces the old file in a single move, so readers see either the old or new
        // content, never a partial write.
        File.Move(tmp, FilePath, overwrite: true);
    }

    public void Clear()
    {
        // Delete failures are ignored; a leftover file is read again by Load next time.
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception) { }
    }
}
