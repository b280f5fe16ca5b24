/*
 * Exercises SybeLioApiClient against an in-memory HttpMessageHandler, so no request leaves the
 * process. Each test builds a client whose handler either returns a canned reply or throws, then
 * checks the request it captured and the result or exception the client produced. Uploads and
 * polling calls are expected to fold failures into a result value, while enrollment and installer
 * download are expected to throw. The server address is a loopback URL with a path segment, so the
 * tests also pin how relative API paths are joined onto it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SybeLio.Core.Models;
using SybeLio.Core.Network;

namespace SybeLio.Tests.Network;

public sealed class SybeLioApiClientTests
{
    /// <summary>
    /// The trailing path segment matters: every asserted request URI keeps /school and appends
    /// api/... after it.
    /// </summary>
    private const string Server = "http://127.0.0.1:5999/school";

    /// <summary>
    /// Status mapping under test: 401 and 403 mean the token was refused; 408, 429 and 503 are
    /// worth retrying; other client errors such as 400 are permanent.
    /// </summary>
    [Theory]
    [InlineData(401, UploadOutcome.Unauthorized)]
    [InlineData(403, UploadOutcome.Unauthorized)]
    [InlineData(408, UploadOutcome.RetryableFailure)]
    [InlineData(429, UploadOutcome.RetryableFailure)]
    [InlineData(503, UploadOutcome.RetryableFailure)]
    [InlineData(400, UploadOutcome.PermanentFailure)]
    public async Task Upload_maps_each_status_class_and_quotes_a_short_part_of_the_body(int status, UploadOutcome expected)
    {
        // A 5000-character body shows that the message quotes only part of it: some x's must
        // appear, but the whole message must stay under 400 characters.
        var client = Client(_ => Reply((HttpStatusCode)status, new string('x', 5000)));

        var result = await client.UploadBatchJsonAsync(Server, "tok", "{}", CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal((HttpStatusCode)status, result.StatusCode);
        Assert.StartsWith(status.ToString(), result.Message);
        Assert.Contains("xxxx", result.Message);
        Assert.True(result.Message.Length < 400);
    }

    [Fact]
    public async Task Upload_success_posts_with_the_bearer_token_and_hands_on_the_reply_sections()
    {
        HttpRequestMessage? sent = null;
        string? sentBody = null;
        var client = Client(request =>
        {
            sent = request;
            // The body is read inside the handler because the stub delegate is synchronous, so
            // .Result blocks until the content is read, before the reply goes back to the client.
            sentBody = request.Content!.ReadAsStringAsync().Result;
            return Reply(HttpStatusCode.OK, """
                {"accepted":true,"eventId":"e1","observations":2,
                 "hostConfig":{"roomOrZone":"Room 9"},
                 "pendingUpdate":{"jobId":"j1","targetVersion":"2.0.0"},
                 "activeAlert":{"alertId":"a1","title":"Lockdown"},
                 "activeMessageThreads":[{"threadId":"t1","unreadCount":1}],
                 "pendingDiagnosticRequest":{"requestId":"d1"}}
                """);
        });

        // Adding a trailing slash to the server URL must still give the single-slash ingest URI
        // asserted below.
        var result = await client.UploadBatchJsonAsync(Server + "/", "tok", """{"hostId":"h1"}""", CancellationToken.None);

        Assert.Equal(UploadOutcome.Succeeded, result.Outcome);
        Assert.Equal("http://127.0.0.1:5999/school/api/hosts/ingest", sent!.RequestUri!.ToString());
        Assert.Equal("Bearer tok", sent.Headers.Authorization!.ToString());
        Assert.Equal("""{"hostId":"h1"}""", sentBody);
        Assert.Equal("Room 9", result.HostConfig!.RoomOrZone);
        Assert.Equal("j1", result.PendingUpdate!.JobId);
        Assert.Equal("a1", result.ActiveAlert!.AlertId);
        Assert.Equal("t1", Assert.Single(result.ActiveMessageThreads!).ThreadId);
        Assert.Equal("d1", result.PendingDiagnosticRequest!.RequestId);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Upload_timeout_or_network_error_is_retryable(bool timeout)
    {
        // HttpClient reports its own timeout as a TaskCanceledException wrapping TimeoutException;
        // both it and a plain HttpRequestException must map to RetryableFailure with no status
        // code, because no response arrived.
        var client = Client(_ => timeout
            ? throw new TaskCanceledException("timed out", new TimeoutException())
            : throw new HttpRequestException("Connection refused"));

        var result = await client.UploadBatchJsonAsync(Server, "tok", "{}", CancellationToken.None);

        Assert.Equal(UploadOutcome.RetryableFailure, result.Outcome);
        Assert.Null(result.StatusCode);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }

    [Fact]
    public async Task Enrollment_sends_the_key_and_a_refusal_throws_with_status_and_body()
    {
        HttpRequestMessage? sent = null;
        var client = Client(request =>
        {
            sent = request;
            return Reply(HttpStatusCode.Unauthorized, """{"error":"Unknown enrollment key."}""");
        });

        // Unlike uploads, enrollment throws InvalidOperationException on a refusal, and the
        // message must carry both the status code and the server's error text.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.EnrollAsync(Server, "wrong-key", new HostEnrollRequestDto { SchoolId = "s1", ComputerName = "PC1" }, CancellationToken.None));

        Assert.Contains("401", ex.Message);
        Assert.Contains("Unknown enrollment key.", ex.Message);
        Assert.Equal("http://127.0.0.1:5999/school/api/hosts/enroll", sent!.RequestUri!.ToString());
        // The key goes exactly once in the header named by EnrollmentKeyHeader, not as a bearer
        // token.
        Assert.Equal("wrong-key", Assert.Single(sent.Headers.GetValues(SybeLioApiClient.EnrollmentKeyHeader)));
    }

    [Fact]
    public async Task Enrollment_timeout_is_not_reported_as_cancellation()
    {
        // The worker lets OperationCanceledException through as shutdown, so a timeout must not be one.
        var client = Client(_ => throw new TaskCanceledException("timed out", new TimeoutException()));

        // TaskCanceledException derives from OperationCanceledException, so the client must
        // surface the timeout as TimeoutException instead.
        await Assert.ThrowsAsync<TimeoutException>(() =>
            client.EnrollAsync(Server, "key", new HostEnrollRequestDto { SchoolId = "s1", ComputerName = "PC1" }, CancellationToken.None));
    }

    [Fact]
    public async Task Polling_calls_report_failure_instead_of_throwing()
    {
        // GET requests such as the alert poll time out, and every other request, such as the reply
        // send, gets a 404, so one client covers both failure shapes.
        var client = Client(request => request.Method == HttpMethod.Get
            ? throw new TaskCanceledException("timed out", new TimeoutException())
            : Reply(HttpStatusCode.NotFound, """{"error":"No such message thread."}"""));

        // The poll returns a tuple whose first item is false on failure; its last two items are
        // ignored here.
        var (ok, alert, _, _) = await client.FetchActiveAlertAsync(Server, "tok", "h1", CancellationToken.None);
        var (success, error) = await client.SendHostMessageReplyAsync(
            Server, "tok", new HostReplyMessageRequestDto { HostId = "h1", ThreadId = "t9", Body = "hi" }, CancellationToken.None);

        Assert.False(ok);
        Assert.Null(alert);
        Assert.False(success);
        Assert.Contains("404", error);
        Assert.Contains("No such message thread.", error);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Installer_download_checks_the_hash_without_regard_to_case(bool matches)
    {
        var content = Encoding.UTF8.GetBytes("installer bytes");
        var hash = Convert.ToHexStringLower(SHA256.HashData(content));
        // The matching case passes the hash in upper case to show that case is ignored; the other
        // case passes a different 64-character value.
        var expected = matches ? hash.ToUpperInvariant() : new string('0', 64);
        Uri? requested = null;
        var client = Client(request =>
        {
            requested = request.RequestUri;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) };
        });
        // A fresh GUID in the name keeps repeated or parallel runs from sharing a destination
        // file.
        var destination = Path.Combine(Path.GetTempPath(), "sybelio-dl-" + Guid.NewGuid().ToString("N") + ".msi");

        try
        {
            // The task is started once before the branch and awaited in whichever branch runs.
            var download = client.DownloadVerifiedInstallerAsync(Server, "api/updates/j1/download", expected, destination, CancellationToken.None);

            if (matches)
            {
                Assert.Equal(hash, await download);
                Assert.Equal(content, File.ReadAllBytes(destination));
            }
            else
            {
                // On a hash mismatch the client throws InvalidDataException and must leave no file
                // at the destination.
                await Assert.ThrowsAsync<InvalidDataException>(() => download);
                Assert.False(File.Exists(destination));
            }
            Assert.Equal("http://127.0.0.1:5999/school/api/updates/j1/download", requested!.ToString());
        }
        finally
        {
            // File.Delete does nothing when the file is absent, so this cleanup works for both
            // cases.
            File.Delete(destination);
        }
    }

    /// <summary>
    /// Each client wraps a new HttpClient over the stub, so the loopback address is never
    /// contacted.
    /// </summary>
    private static SybeLioApiClient Client(Func<HttpRequestMessage, HttpResponseMessage> handler) =>
        new(new HttpClient(new StubHandler(handler)));

    private static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Completes synchronously with whatever the delegate returns; an exception thrown by the
    /// delegate comes straight out of SendAsync, as a transport failure would.
    /// </summary>
    private sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> handler) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(handler(request));
    }
}
