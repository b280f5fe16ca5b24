// Stands in for the school server the agent reports to: enrollment, batch ingest, heartbeat and
// logs, alerts, classroom messages, diagnostic bundles and updates, all kept in memory, plus admin
// endpoints to raise those jobs and read back what hosts sent. Binds loopback only.
// Start: dotnet run --project stubs/SybeLioServer -- --urls http://127.0.0.1:5080 --enrollment-key <key>
using System.Net;
using System.Text.Json;
using SybeLio.Core.Models;
using SybeLio.Core.Network;
using SybeLio.Stubs.Server;

var builder = WebApplication.CreateBuilder(args);
var enrollmentKey = builder.Configuration["enrollment-key"];
if (string.IsNullOrWhiteSpace(enrollmentKey))
{
    Console.Error.WriteLine("Usage: SybeLioServer --urls http://127.0.0.1:5080 --enrollment-key <key>");
    return 1;
}

var urls = builder.Configuration["urls"];
if (string.IsNullOrWhiteSpace(urls))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
else if (urls.Split(';').Select(u => new Uri(u).Host).Any(h =>
             h != "localhost" && !(IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip))))
{
    Console.Error.WriteLine("The stand-in server binds loopback addresses only (e.g. http://127.0.0.1:5080).");
    return 1;
}

var app = builder.Build();
var state = new SchoolState();

// ── Host API ────────────────────────────────────────────────────────────────────────────────

app.MapPost("api/hosts/enroll", async (HttpContext context) =>
{
    if (!string.Equals(context.Request.Headers[SybeLioApiClient.EnrollmentKeyHeader].ToString(), enrollmentKey, StringComparison.Ordinal))
    {
        return Results.Json(new { error = "Unknown enrollment key." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    var request = await ReadBodyAsync<HostEnrollRequestDto>(context.Request);
    if (request is null)
    {
        return BadBody();
    }

    var host = state.Enroll(request);
    return Results.Json(new HostEnrollResponseDto
    {
        HostId = host.HostId,
        SchoolId = host.SchoolId,
        ComputerName = host.ComputerName,
        RoomOrZone = host.RoomOrZone,
        HostApiToken = host.Token,
        FingerprintKey = host.FingerprintKey,
        IngestUrl = $"{context.Request.Scheme}://{context.Request.Host}/api/hosts/ingest",
        // 0 sets no poll interval, so the host keeps the one it was configured with.
        PollIntervalSeconds = 0
    });
});

MapHostPost<WindowsIngestBatchDto>("api/hosts/ingest", (host, batch) => Results.Json(state.Ingest(host, batch)));
MapHostPost<HostLogsBatchDto>("api/hosts/logs", (host, logs) => { state.AddLogs(host, logs); return Results.Ok(); });
MapHostPost<HostDiagnosticBundleUploadDto>("api/hosts/diagnostics", (host, bundle) => { state.AddBundle(host, bundle); return Results.Ok(); });
MapHostPost<HostAlertStatusRequestDto>("api/hosts/alerts/status", (host, status) => { state.AddAlertStatus(host, status); return Results.Ok(); });
MapHostPost<HostUpdateStatusRequestDto>("api/hosts/updates/status", (host, status) => { state.AddUpdateStatus(host, status); return Results.Ok(); });
MapHostPost<HostReplyMessageRequestDto>("api/hosts/messages/reply", (host, reply) => ThreadResult(state.AddReply(host, reply)));
MapHostPost<HostAckMessagesRequestDto>("api/hosts/messages/ack", (_, ack) => ThreadResult(state.Ack(ack.ThreadId)));
MapHostPost<HostDismissMessageRequestDto>("api/hosts/messages/dismiss", (_, dismiss) => ThreadResult(state.Dismiss(dismiss)));

app.MapGet("api/hosts/{hostId}/active-alert", (HttpContext context, string hostId) =>
    FindHost(context.Request) is null ? Unauthorized() : Results.Json(state.ActiveAlert()));

// The installer download carries no token: the host fetches the URL it was handed as it is.
app.MapGet("api/updates/{jobId}/download", (string jobId) =>
    state.FindUpdate(jobId) is { } job
        ? Results.File(job.Content, "application/octet-stream", job.Command.Filename)
        : Results.NotFound());

// ── Admin API ───────────────────────────────────────────────────────────────────────────────

app.MapPost("admin/alert", (AdminAlertRequest request) =>
    string.IsNullOrWhiteSpace(request.Title)
        ? Results.BadRequest(new { error = "title is required." })
        : Results.Json(state.RaiseAlert(request)));

app.MapDelete("admin/alert", () => { state.ClearAlert(); return Results.Ok(); });

app.MapPost("admin/messages", (AdminMessageRequest request) =>
    string.IsNullOrWhiteSpace(request.Body)
        ? Results.BadRequest(new { error = "body is required." })
        : Results.Json(state.AddAdminMessage(request)));

app.MapPost("admin/diagnostic-request", (AdminDiagnosticRequest request) => Results.Json(state.RequestDiagnostics(request)));

app.MapPost("admin/update", (AdminUpdateRequest request) =>
    string.IsNullOrWhiteSpace(request.TargetVersion) || string.IsNullOrWhiteSpace(request.Filename) || request.Content is not { Length: > 0 }
        ? Results.BadRequest(new { error = "targetVersion, filename and content (base64) are required." })
        : Results.Json(state.PublishUpdate(request.TargetVersion, request.InstallerType, request.Filename, request.Content)));

app.MapPost("admin/host-config", (AdminHostConfigRequest request) => Results.Json(state.SetHostConfig(request)));

app.MapGet("admin/state", () => Results.Json(state.Snapshot()));

app.Run();
return 0;

// Every host call answers 401 unless it carries a token this server issued, then 400 for a
// body that is not the expected JSON.
void MapHostPost<T>(string path, Func<HostRecord, T, IResult> handle) where T : class =>
    app.MapPost(path, async (HttpContext context) =>
    {
        var host = FindHost(context.Request);
        if (host is null)
        {
            return Unauthorized();
        }

        var body = await ReadBodyAsync<T>(context.Request);
        return body is null ? BadBody() : handle(host, body);
    });

HostRecord? FindHost(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    const string scheme = "Bearer ";
    return header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)
        ? state.FindByToken(header[scheme.Length..].Trim())
        : null;
}

static async Task<T?> ReadBodyAsync<T>(HttpRequest request) where T : class
{
    try
    {
        return await request.ReadFromJsonAsync<T>();
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
        return null;
    }
}

static IResult Unauthorized() =>
    Results.Json(new { error = "Unknown or missing host token." }, statusCode: StatusCodes.Status401Unauthorized);

static IResult BadBody() => Results.BadRequest(new { error = "Body is not the expected JSON." });

static IResult ThreadResult(bool found) => found ? Results.Ok() : Results.NotFound(new { error = "No such message thread." });
