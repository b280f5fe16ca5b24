using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SybeLio.Core.Models;

namespace SybeLio.Core.Network;

/// <summary>
/// Talks to the school server over one shared HttpClient. Host calls carry
/// "Authorization: Bearer &lt;token&gt;"; enrollment carries the school key in the
/// <see cref="EnrollmentKeyHeader"/> header. Paths are joined to the server URL whether or not it
/// ends with a slash, and bodies are written and read by the DTOs' own JSON attributes.
/// </summary>
public sealed class SybeLioApiClient
{
    /// <summary>Header that carries the school enrollment key on the enrollment call.</summary>
    public const string EnrollmentKeyHeader = "X-Enrollment-Key";

    /// <summary>At most this many characters of a reply body are quoted in a message.</summary>
    private const int BodySnippetLength = 200;

    private readonly HttpClient _http;

    public SybeLioApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Enrolls this host with the school key. A refusal throws with the status and the start of
    /// the reply body; a network error or timeout throws with its own message. Only cancellation
    /// through <paramref name="ct"/> surfaces as an OperationCanceledException.
    /// </summary>
    public async Task<HostEnrollResponseDto> EnrollAsync(
        string serverUrl,
        string enrollmentKey,
        HostEnrollRequestDto request,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, BuildUri(serverUrl, "api/hosts/enroll"))
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.Add(EnrollmentKeyHeader, enrollmentKey);

        try
        {
            using var response = await _http.SendAsync(message, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"server refused enrollment ({DescribeStatus(response)}): {Snippet(body)}");
            }

            return JsonSerializer.Deserialize<HostEnrollResponseDto>(body)
                ?? throw new InvalidOperationException("server sent an empty enrollment reply.");
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("server did not answer the enrollment in time.", ex);
        }
    }

    /// <summary>
    /// Posts one queued batch as it was stored. 2xx is Succeeded and hands on the reply's host
    /// config, alert, message threads, diagnostic request and pending update; 401 and 403 are
    /// Unauthorized; 408, 429, 5xx, timeouts and network errors are RetryableFailure; any other
    /// status is PermanentFailure.
    /// </summary>
    public async Task<UploadResult> UploadBatchJsonAsync(
        string serverUrl,
        string token,
        string payloadJson,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, BuildUri(serverUrl, "api/hosts/ingest"))
        {
            Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            using var response = await _http.SendAsync(message, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            var status = response.StatusCode;
            var text = $"{DescribeStatus(response)}: {Snippet(body)}";

            if (response.IsSuccessStatusCode)
            {
                var reply = ReadJsonOrDefault<IngestResponseDto>(body);
                return new UploadResult(
                    UploadOutcome.Succeeded,
                    status,
                    text,
                    reply?.PendingUpdate,
                    reply?.HostConfig,
                    reply?.ActiveAlert,
                    reply?.ActiveMessageThreads,
                    reply?.PendingDiagnosticRequest);
            }

            var outcome = status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => UploadOutcome.Unauthorized,
                HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => UploadOutcome.RetryableFailure,
                _ when (int)status >= 500 => UploadOutcome.RetryableFailure,
                _ => UploadOutcome.PermanentFailure
            };
            return new UploadResult(outcome, status, text);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new UploadResult(UploadOutcome.RetryableFailure, null, "Upload timed out.");
        }
        catch (HttpRequestException ex)
        {
            return new UploadResult(UploadOutcome.RetryableFailure, null, ex.Message);
        }
    }

    /// <summary>Sends the heartbeat diagnostics and drained log lines; a failure is not reported.</summary>
    public async Task UploadLogsAsync(string serverUrl, string token, HostLogsBatchDto batch, CancellationToken ct)
    {
        await PostAsync(serverUrl, "api/hosts/logs", token, batch, ct);
    }

    /// <summary>Uploads a collected diagnostic bundle; returns whether the server took it and why not.</summary>
    public async Task<(bool ok, string msg)> UploadDiagnosticBundleAsync(
        string serverUrl,
        string token,
        HostDiagnosticBundleUploadDto request,
        CancellationToken ct)
    {
        var (ok, _, error) = await PostAsync(serverUrl, "api/hosts/diagnostics", token, request, ct);
        return (ok, error ?? "Uploaded.");
    }

    /// <summary>
    /// Reads the active alert, the host's message threads and any pending diagnostic request. Any
    /// failure, including a timeout, returns ok false with nothing else, so the caller keeps what
    /// it has cached.
    /// </summary>
    public async Task<(bool ok, ActiveEmergencyAlertDto? alert, List<HostActiveMessageThreadDto>? messages, PendingDiagnosticRequestDto? pendingDiag)> FetchActiveAlertAsync(
        string serverUrl,
        string token,
        string hostId,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Get,
            BuildUri(serverUrl, $"api/hosts/{Uri.EscapeDataString(hostId)}/active-alert"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var (ok, body, _) = await SendAsync(message, ct);
        if (!ok)
        {
            return (false, null, null, null);
        }

        var reply = ReadJsonOrDefault<ActiveAlertResponseDto>(body);
        if (reply is null)
        {
            return (false, null, null, null);
        }

        return (true, reply.ActiveAlert, reply.ActiveMessageThreads, reply.PendingDiagnosticRequest);
    }

    /// <summary>Reports what the tray did with an alert; a failure is not reported.</summary>
    public async Task ReportAlertStatusAsync(string serverUrl, string token, HostAlertStatusRequestDto request, CancellationToken ct)
    {
        await PostAsync(serverUrl, "api/hosts/alerts/status", token, request, ct);
    }

    /// <summary>Sends a reply into a message thread; on failure the error text says why.</summary>
    public async Task<(bool success, string? error)> SendHostMessageReplyAsync(
        string serverUrl,
        string token,
        HostReplyMessageRequestDto request,
        CancellationToken ct)
    {
        var (ok, _, error) = await PostAsync(serverUrl, "api/hosts/messages/reply", token, request, ct);
        return (ok, error);
    }

    /// <summary>Tells the server a thread was read; a failure is not reported.</summary>
    public async Task AckHostMessagesAsync(string serverUrl, string token, HostAckMessagesRequestDto request, CancellationToken ct)
    {
        await PostAsync(serverUrl, "api/hosts/messages/ack", token, request, ct);
    }

    /// <summary>Tells the server a full-screen message was dismissed; a failure is not reported.</summary>
    public async Task DismissHostMessageAsync(string serverUrl, string token, HostDismissMessageRequestDto request, CancellationToken ct)
    {
        await PostAsync(serverUrl, "api/hosts/messages/dismiss", token, request, ct);
    }

    /// <summary>Reports an update job's progress; returns whether the server took the report.</summary>
    public async Task<bool> ReportUpdateStatusAsync(string serverUrl, string token, HostUpdateStatusRequestDto request, CancellationToken ct)
    {
        var (ok, _, _) = await PostAsync(serverUrl, "api/hosts/updates/status", token, request, ct);
        return ok;
    }

    /// <summary>
    /// Downloads an installer to <paramref name="destinationPath"/>; a relative URL is resolved
    /// against the server URL. The file's SHA-256 is compared with the expected one without regard
    /// to case; on a mismatch the file is deleted and the call throws. Returns the hash as
    /// lowercase hex.
    /// </summary>
    public async Task<string> DownloadVerifiedInstallerAsync(
        string serverUrl,
        string downloadUrl,
        string expectedSha256,
        string destinationPath,
        CancellationToken ct)
    {
        var uri = new Uri(BaseUri(serverUrl), downloadUrl);
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Installer download failed ({DescribeStatus(response)}).");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(destinationPath))
            {
                await source.CopyToAsync(target, ct);
            }
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Installer download timed out.", ex);
        }

        string actual;
        await using (var file = File.OpenRead(destinationPath))
        {
            actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
        }

        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(destinationPath);
            throw new InvalidDataException($"Installer SHA-256 mismatch: expected {expectedSha256}, got {actual}.");
        }

        return actual;
    }

    /// <summary>Posts a DTO with the host token; see <see cref="SendAsync"/> for what comes back.</summary>
    private async Task<(bool ok, string body, string? error)> PostAsync<T>(
        string serverUrl,
        string path,
        string token,
        T payload,
        CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, BuildUri(serverUrl, path))
        {
            Content = JsonContent.Create(payload)
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await SendAsync(message, ct);
    }

    /// <summary>
    /// Sends a request and never throws for a refusal, a network error or a timeout: ok is true
    /// only for a 2xx status, and error then is null; otherwise it holds the status and the start
    /// of the body, or the failure. Cancellation through <paramref name="ct"/> still throws.
    /// </summary>
    private async Task<(bool ok, string body, string? error)> SendAsync(HttpRequestMessage message, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(message, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            return response.IsSuccessStatusCode
                ? (true, body, null)
                : (false, body, $"Server answered {DescribeStatus(response)}: {Snippet(body)}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, "", "Server did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            return (false, "", ex.Message);
        }
    }

    /// <summary>A blank or malformed body reads as null rather than throwing.</summary>
    private static T? ReadJsonOrDefault<T>(string body) where T : class
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The server URL as a base that always ends with a slash.</summary>
    private static Uri BaseUri(string serverUrl) => new(serverUrl.TrimEnd('/') + "/");

    private static Uri BuildUri(string serverUrl, string relativePath) => new(BaseUri(serverUrl), relativePath);

    private static string DescribeStatus(HttpResponseMessage response) =>
        $"{(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd();

    private static string Snippet(string body)
    {
        var text = body.Trim();
        return text.Length > BodySnippetLength ? text[..BodySnippetLength] + "..." : text;
    }
}
