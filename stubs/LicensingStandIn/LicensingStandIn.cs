// Licence server stand-in (not product code): the real Keygen API and trial service can't be
// reached from here, and nothing may be licensed, so this answers the paths KeygenClient and
// TrialClient call on 127.0.0.1, in the shapes they read, and always refuses.
using System.Text.Json.Nodes;

namespace MelriFen.Stubs;

/// <summary>The stand-in server; <see cref="Start"/> runs it in-process, Dispose stops it.</summary>
public sealed class LicensingStandIn : IDisposable
{
    private const string JsonApi = "application/vnd.api+json";
    private readonly WebApplication _app;

    private LicensingStandIn(WebApplication app) => _app = app;

    /// <summary>Where it listens, e.g. http://127.0.0.1:5317 (for ApiBaseUrl and ServiceBaseUrl).</summary>
    public string BaseUrl => _app.Urls.First();

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free port.</summary>
    public static LicensingStandIn Start(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");

        var keygen = app.MapGroup("/v1/accounts/{account}");
        // Keygen answers an unknown key with 200 and meta.valid = false, not with an error status.
        keygen.MapPost("/licenses/actions/validate-key", async (HttpRequest request) =>
            await ReadAsync(request) is { } body && body["meta"]?["key"] is not null
                ? Answer(200, JsonApi, new JsonObject
                {
                    ["meta"] = new JsonObject { ["valid"] = false, ["detail"] = "does not exist", ["code"] = "NOT_FOUND" },
                    ["data"] = null,
                })
                : Error(400, "PARAMETER_MISSING", "Bad request", "meta.key is required"));
        keygen.MapGet("/machines/{id}", (string id) =>
            Error(404, "NOT_FOUND", "Not found", $"The requested machine '{id}' was not found"));
        keygen.MapDelete("/machines/{id}", (string id) =>
            Error(404, "NOT_FOUND", "Not found", $"The requested machine '{id}' was not found"));
        keygen.MapPost("/machines", () =>
            Error(422, "LICENSE_NOT_FOUND", "Unprocessable resource", "license must exist"));
        keygen.MapPost("/machines/{id}/actions/check-out", () =>
            Error(403, "FORBIDDEN", "Access denied", "You do not have permission to check out this machine"));

        app.MapPost("/trial", async (HttpRequest request) =>
        {
            var email = (await ReadAsync(request))?["email"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(email) || !email.Contains('@')
                ? Message(422, "Enter a valid email address. Your trial key is sent there.")
                : Message(403, $"A free trial can't be started for {email} at the moment. Buy a license to scan, or contact support@vendor-support.example.");
        });
        app.MapFallback(() => Error(404, "NOT_FOUND", "Not found", "The requested endpoint was not found"));

        app.StartAsync().GetAwaiter().GetResult();
        return new LicensingStandIn(app);
    }

    /// <summary>Completes when the process is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    /// <summary>The request's JSON body, or null when it has none or it doesn't parse.</summary>
    private static async Task<JsonNode?> ReadAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body); }
        catch (Exception) { return null; }
    }

    /// <summary>Keygen's JSON:API error shape: { errors: [ { status, code, title, detail } ] }.</summary>
    private static IResult Error(int status, string code, string title, string detail) => Answer(status, JsonApi, new JsonObject
    {
        ["errors"] = new JsonArray(new JsonObject
        {
            ["status"] = status.ToString(), ["code"] = code, ["title"] = title, ["detail"] = detail,
        }),
    });

    /// <summary>The trial service's refusal shape: { message }.</summary>
    private static IResult Message(int status, string message) =>
        Answer(status, "application/json", new JsonObject { ["message"] = message });

    private static IResult Answer(int status, string contentType, JsonNode body) =>
        Results.Text(body.ToJsonString(), contentType, statusCode: status);
}
