/*
 * Checks diagnostic bundles in two ways. End to end, a worker sees a pending request in the
 * active-alert reply and posts a bundle to the diagnostics endpoint. Directly, CollectAsync runs
 * on a hand-built context in which one part is made to fail, and the test checks that the other
 * parts survive.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SybeLio.Core.Configuration;
using SybeLio.Core.Models;
using SybeLio.Core.Network;
using SybeLio.Service.Ble;
using SybeLio.Service.Logging;

namespace SybeLio.Tests.Logging;

public sealed class SystemDiagnosticsCollectorTests
{
    [Fact]
    public async Task Diagnostic_request_comes_back_as_a_bundle_with_log_lines_and_no_secret()
    {
        var bundles = new ConcurrentQueue<string>();
        // Only active-alert carries a request; every other call gets an empty object, and the
        // diagnostics bodies are queued for the test.
        using var harness = new WorkerHarness(request =>
        {
            var path = request.RequestUri!.AbsolutePath;
            var body = "{}";
            if (path.EndsWith("/active-alert", StringComparison.Ordinal))
            {
                body = "{\"pendingDiagnosticRequest\":{\"requestId\":\"diag-1\",\"requestedBy\":\"admin\"}}";
            }
            else if (path.EndsWith("/diagnostics", StringComparison.Ordinal))
            {
                bundles.Enqueue(request.Content!.ReadAsStringAsync().Result);
            }
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
        });
        // The secret values are distinctive, so a plain text search can prove they are absent from
        // the bundle JSON.
        harness.WriteEnrolledConfig(token: "tok-secret-1", fingerprintKey: "fp-secret-2");
        // The line is logged through the harness's factory before start, so it has to reach the
        // bundle's recent log lines.
        harness.LoggerFactory.CreateLogger("SybeLio.Tests").LogInformation("marker line before the request");

        await harness.Worker.StartAsync(CancellationToken.None);
        // Waits up to 20 seconds for the worker to poll, see the request and upload the bundle.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (bundles.IsEmpty && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }

        Assert.True(bundles.TryDequeue(out var json));
        Assert.DoesNotContain("tok-secret-1", json);
        Assert.DoesNotContain("fp-secret-2", json);
        var root = JsonDocument.Parse(json).RootElement;
        Assert.Equal("diag-1", root.GetProperty("requestId").GetString());
        var bundle = root.GetProperty("bundle");
        // A bundle raised by a server request is marked manual, whereas the direct test below
        // passes hourly itself.
        Assert.Equal("manual", bundle.GetProperty("trigger").GetString());
        Assert.Equal("host-1", bundle.GetProperty("configuration").GetProperty("hostId").GetString());
        Assert.Contains(bundle.GetProperty("recentLogLines").EnumerateArray(), l => l.GetString()!.Contains("marker line before the request"));
        // Every part was collected here; none is reported as an error.
        Assert.DoesNotContain(bundle.EnumerateObject(), p => p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("error", out _));
    }

    [Fact]
    public async Task A_failing_part_is_reported_as_its_error_and_the_rest_is_kept()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sybelio-test-" + Guid.NewGuid().ToString("N"));
        // The log file sits in a fresh temp directory, which is deleted on the next line.
        var logBuffer = new RemoteLogBuffer(Path.Combine(dir, "agent.log"));
        // With the data directory gone its free disk space cannot be read.
        Directory.Delete(dir);
        using var scanner = new WinRtBleScanner(_ => { });
        using var http = new HttpClient();
        // The context is built by hand with empty or zero values, so the collector runs without a
        // worker.
        var ctx = new SystemDiagnosticsCollector.RuntimeContext(
            "hourly", "boot-1", "1.0.10", DateTimeOffset.UtcNow, new AgentConfig(), scanner, "unavailable", null, null, 0,
            DateTimeOffset.MinValue, new LoggedInUserDto(), 0, 0, 0, null, null, null, logBuffer, new SybeLioApiClient(http));

        // Serializing as object makes System.Text.Json write the properties of the runtime type,
        // whatever type CollectAsync declares.
        var bundle = JsonDocument.Parse(JsonSerializer.Serialize<object>(await SystemDiagnosticsCollector.CollectAsync(ctx, CancellationToken.None))).RootElement;

        // The host part carries an error property, while the trigger, tray relay and log lines are
        // still present.
        Assert.True(bundle.GetProperty("host").TryGetProperty("error", out _));
        Assert.Equal("hourly", bundle.GetProperty("trigger").GetString());
        Assert.False(bundle.GetProperty("trayRelay").GetProperty("fresh").GetBoolean());
        // The deleted log directory yields an empty list of log lines rather than an error.
        Assert.Equal(0, bundle.GetProperty("recentLogLines").GetArrayLength());
    }
}
