using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace MelriFen.Licensing;

/// <summary>The trial service turned the request down; the message is the service's own, for the user.</summary>
public sealed class TrialException(string message) : Exception(message);

/// <summary>
/// Asks the licensing service for a trial key. The service creates the trial licence, so the app
/// never holds anything that could mint one.
/// </summary>
public sealed class TrialClient(HttpClient http, LicensingConfig config)
{
    /// <summary>Returns the new trial key.</summary>
    /// <exception cref="TrialException">The service refused, or answered without a key.</exception>
    /// <exception cref="HttpRequestException">The service couldn't be reached.</exception>
    public async Task<string> RequestTrialAsync(
        string email, bool marketingConsent, string fingerprint, string name, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["email"] = email,
            ["marketingConsent"] = marketingConsent,
            ["fingerprint"] = fingerprint,
            ["name"] = name,
            ["product"] = config.ProductId,
        };
        using var response = await http.PostAsJsonAsync($"{config.ServiceBaseUrl.TrimEnd('/')}/trial", body, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonNode? json = null;
        // A non-JSON answer (a proxy's error page) still ends in a TrialException below.
        try { json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch (Exception) { }

        if (response.IsSuccessStatusCode && json?["key"]?.GetValue<string>() is { Length: > 0 } key)
            return key;
        // The service answers a refusal as { "message": "…" }.
        throw new TrialException(json?["message"]?.GetValue<string>()
            ?? $"The trial service couldn't start a trial ({(int)response.StatusCode}). Try again later or contact support.");
    }
}
