using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelriFen.Licensing;

/// <summary>Thrown by <see cref="KeygenClient"/> when Keygen rejects a request or returns an unusable answer.</summary>
public sealed class KeygenException(string message, HttpStatusCode? status = null, string? code = null)
        : Exception(message)
{
    public HttpStatusCode? Status { get; } = status;
    /// <summary>Keygen's machine-readable error code (e.g. TOKEN_EXPIRED).</summary>
    public string? Code { get; } = code;
}

/// <summary>
/// Talks to Keygen's public API.
/// </summary>
public sealed class KeygenClient(HttpClient http, LicensingConfig config)
{
    private const string MediaType = "application/vnd.api+json";

    /// <summary>
    /// A trailing slash on the base URL is trimmed, so a base ending in "/" still joins
    /// "/v1/accounts/..." with a single slash.
    /// </summary>
    private string Url(string path) => $"{config.ApiBaseUrl.TrimEnd('/')}/v1/accounts/{config.AccountId}/{path}";

    /// <summary>Check a key (and its fingerprint) without activating anything.</summary>
    public async Task<KeygenValidation> ValidateKeyAsync(string key, string fingerprint, CancellationToken ct)
    {
        // Scoping the validation to the fingerprint makes node-locking part of
        // the same call, so a key used on a second machine validates as such.
        var body = new JsonObject
        {
            ["meta"] = new JsonObject
            {
                ["key"] = key,
                ["scope"] = new JsonObject
                {
                    ["fingerprint"] = fingerprint,
                    ["product"] = config.ProductId,
                },
            },
        };

        // No Authorization header is sent here; the key travels in the request body instead.
        var response = await SendAsync(HttpMethod.Post, "licenses/actions/validate-key", licenseKey: null, body, ct);
        // A successful answer with missing fields reads as not valid with code "UNKNOWN" rather
        // than throwing.
        var meta = response?["meta"];
        return new KeygenValidation(
            Valid: meta?["valid"]?.GetValue<bool>() ?? false,
            Code: meta?["code"]?.GetValue<string>() ?? "UNKNOWN",
            Detail: meta?["detail"]?.GetValue<string>() ?? "",
            LicenseId: response?["data"]?["id"]?.GetValue<string>(),
            PolicyId: response?["data"]?["relationships"]?["policy"]?["data"]?["id"]?.GetValue<string>());
    }

    /// <summary>Look up an existing machine by fingerprint; null when not activated.</summary>
    public async Task<string?> FindMachineAsync(string key, string fingerprint, CancellationToken ct)
    {
        try
        {
            // The fingerprint is used as a path segment, so it is escaped to keep characters such
            // as "/" or "?" from changing the route.
            var response = await SendAsync(HttpMethod.Get, $"machines/{Uri.EscapeDataString(fingerprint)}", key, null, ct);
            return response?["data"]?["id"]?.GetValue<string>();
        }
        catch (KeygenException e) when (e.Status == HttpStatusCode.NotFound)
        {
            // Only a 404 means "not activated"; any other rejection still propagates as
            // KeygenException.
            return null;
        }
    }

    /// <summary>Activate this machine on the key; returns the new machine id.</summary>
    public async Task<string> ActivateAsync(string key, string licenseId, string fingerprint, string name, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "machines",
                ["attributes"] = new JsonObject
                {
                    ["fingerprint"] = fingerprint,
                    ["name"] = name,
                    ["platform"] = "Windows",
                },
                ["relationships"] = new JsonObject
                {
                    ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = licenseId } },
                },
            },
        };

        var response = await SendAsync(HttpMethod.Post, "machines", key, body, ct);
        // A success response without a machine id is treated as a failed activation, so callers
        // never receive a null id.
        return response?["data"]?["id"]?.GetValue<string>()
            ?? throw new KeygenException("Activation returned no machine.");
    }

    /// <summary>Release this machine and its slot.</summary>
    public Task DeactivateAsync(string key, string machineId, CancellationToken ct)
        => SendAsync(HttpMethod.Delete, $"machines/{Uri.EscapeDataString(machineId)}", key, null, ct);

    /// <summary>Check out a signed machine file, with its licence included; returns the certificate.</summary>
    public async Task<string> CheckOutAsync(string key, string machineId, CancellationToken ct)
    {
        var response = await SendAsync(HttpMethod.Post,
            $"machines/{Uri.EscapeDataString(machineId)}/actions/check-out?ttl={config.LicenseFileTtlSeconds}&include=license",
            key, null, ct);
        return response?["data"]?["attributes"]?["certificate"]?.GetValue<string>()
            ?? throw new KeygenException("Check-out returned no license file.");
    }

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, string? licenseKey, JsonNode? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Url(path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
        // The API version is pinned per request rather than left to the account
        // default, so a policy change in the dashboard can't alter response shapes
        // under an installed copy.
        request.Headers.Add("Keygen-Version", "1.8");
        if (config.IsSandbox)
        {
            // The environment header is sent only for sandbox configs; production requests carry
            // none.
            request.Headers.Add("Keygen-Environment", config.Environment);
        }
        if (licenseKey is not null)
        {
            // The "License" scheme authenticates the request as the key itself, with no account
            // token.
            request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
        }
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
            // StringContent defaults to text/plain, so the JSON:API media type must replace it
            // after construction.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(MediaType);
        }

        using var response = await http.SendAsync(request, ct);
        // The body is read before the status check so that error responses can supply their detail
        // and code.
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonNode? json = null;
        if (!string.IsNullOrWhiteSpace(text))
        {
            // An unparseable body is ignored. On success this returns null, so callers see only
            // missing fields, and an error page still becomes a KeygenException with its status.
            try { json = JsonNode.Parse(text); } catch (Exception) { /* non-JSON body */ }
        }
        if (response.IsSuccessStatusCode)
        {
            return json;
        }

        // Keygen returns { "errors": [ { "status": N, "code": "…", "detail": "…" } ] }.
        var first = json?["errors"] is JsonArray { Count: > 0 } errors ? errors.First() : null;
        // The message falls back from detail to title, then to the HTTP reason phrase, then to
        // fixed text, so it is never null.
        throw new KeygenException(
            first?["detail"]?.GetValue<string>()
                ?? first?["title"]?.GetValue<string>()
                ?? response.ReasonPhrase
                ?? "Request failed",
            response.StatusCode,
            first?["code"]?.GetValue<string>());
    }
}
