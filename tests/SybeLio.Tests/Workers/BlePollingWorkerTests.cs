/*
 * Runs the real worker through WorkerHarness, whose fake server answers each request by path and
 * records the request bodies, and checks what each cycle leaves in the config store, the upload
 * queue and the status snapshot. Tests start the worker, poll with Until until the expected state
 * appears, and call TriggerSyncNow to force a further cycle instead of waiting out the poll
 * interval. Together they cover enrollment, how the upload pump treats each reply class, host
 * config from the server, the heartbeat's log upload and the alert poll with local dismissal.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SybeLio.Core.Models;
using static SybeLio.Tests.WorkerHarness;

namespace SybeLio.Tests.Workers;

/// <summary>
/// The worker's poll cycle and alert poll against replies the test gives: enrollment, the upload
/// pump, host config, heartbeat and alerts.
/// </summary>
public sealed class BlePollingWorkerTests
{
    /// <summary>
    /// Matching on the end of the path keeps the tests independent of the base URL.
    /// </summary>
    private static bool IsTo(HttpRequestMessage request, string pathEnd) =>
        request.RequestUri!.AbsolutePath.EndsWith(pathEnd, StringComparison.Ordinal);

    [Fact]
    public async Task Enrollment_saves_credentials_room_and_poll_interval()
    {
        using var harness = new WorkerHarness(r => Json(IsTo(r, "/enroll")
            ? """{"hostId":"host-9","hostApiToken":"tok-9","fingerprintKey":"fp-9","roomOrZone":"Room 12","pollIntervalSeconds":45}"""
            : "{}"));
        harness.WriteConfig(c =>
        {
            c.ServerUrl = "http://127.0.0.1:5999";
            harness.ConfigStore.SetEnrollmentKey(c, "good-key");
        });

        await harness.Worker.StartAsync(CancellationToken.None);

        Assert.True(await Until(() => harness.ConfigStore.Load().IsEnrolled));
        var config = harness.ConfigStore.Load();
        Assert.Equal("host-9", config.HostId);
        Assert.Equal("tok-9", harness.ConfigStore.ReadHostApiToken(config));
        Assert.Equal("fp-9", harness.ConfigStore.ReadFingerprintKey(config));
        Assert.Equal("Room 12", config.RoomOrZone);
        Assert.Equal(45, config.PollIntervalSeconds);
        // Once enrollment succeeds, the enrollment key is no longer stored.
        Assert.Null(harness.ConfigStore.ReadEnrollmentKey(config));
    }

    [Fact]
    public async Task A_refused_key_leaves_the_failure_as_last_error_and_is_tried_again()
    {
        using var harness = new WorkerHarness(_ => Json("""{"error":"Unknown enrollment key."}""", HttpStatusCode.Unauthorized));
        harness.WriteConfig(c =>
        {
            c.ServerUrl = "http://127.0.0.1:5999";
            harness.ConfigStore.SetEnrollmentKey(c, "wrong-key");
        });

        await harness.Worker.StartAsync(CancellationToken.None);

        // The refused key is kept: TriggerSyncNow leads to a second enroll call, and the host
        // stays unenrolled.
        Assert.True(await Until(() => harness.Worker.GetStatusSnapshot().LastError?.StartsWith("Enrollment failed: ") == true));
        Assert.Contains("Unknown enrollment key.", harness.Worker.GetStatusSnapshot().LastError);
        harness.Worker.TriggerSyncNow();
        Assert.True(await Until(() => harness.BodiesTo("/enroll").Count == 2));
        Assert.False(harness.ConfigStore.Load().IsEnrolled);
    }

    [Fact]
    public async Task An_accepted_batch_leaves_the_queue_and_the_reply_is_applied()
    {
        using var harness = new WorkerHarness(r => Json(IsTo(r, "/ingest")
            ? """{"accepted":true,"activeAlert":{"alertId":"a-1","title":"Lockdown"}}"""
            : "{}"));
        harness.WriteEnrolledConfig();

        await harness.Worker.StartAsync(CancellationToken.None);

        Assert.True(await Until(() => harness.Worker.GetStatusSnapshot().ActiveAlert?.AlertId == "a-1"));
        // A count of zero shows the accepted batch was removed from the queue.
        Assert.Equal(0, harness.Queue.Count());
        Assert.NotNull(harness.Worker.GetStatusSnapshot().LastUploadAt);
        var batch = JsonDocument.Parse(harness.BodiesTo("/ingest")[0]).RootElement;
        Assert.Equal("host-1", batch.GetProperty("hostId").GetString());
        Assert.Equal("Room 7", batch.GetProperty("roomOrZone").GetString());
    }

    /// <summary>
    /// Rows: a 400 drops each refused batch, so both queued batches are sent and the queue empties;
    /// a 401 or a 503 stops the pump after the first send and keeps both batches.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, 2, 0, "Server rejected batch (BadRequest)")]
    [InlineData(HttpStatusCode.Unauthorized, 1, 2, "Host token unauthorized")]
    [InlineData(HttpStatusCode.ServiceUnavailable, 1, 2, "Offline/retryable upload error: 503")]
    public async Task A_refused_batch_is_dropped_when_permanent_and_otherwise_kept_and_the_pump_stops(
        HttpStatusCode status, int uploads, int queued, string error)
    {
        using var harness = new WorkerHarness(r => Json("{}", IsTo(r, "/ingest") ? status : HttpStatusCode.OK));
        harness.WriteEnrolledConfig();
        // A batch left from an earlier run, so the pump has two to send.
        harness.Queue.Enqueue(new WindowsIngestBatchDto
        {
            HostId = "host-1", BootId = "earlier-run", BatchSequence = 1, ComputerName = "PC-1", LoggedInUser = new(),
            WindowStartedAt = "2025-01-06T08:00:00Z", WindowEndedAt = "2025-01-06T08:00:30Z", Observations = []
        });

        await harness.Worker.StartAsync(CancellationToken.None);

        Assert.True(await Until(() =>
            harness.Worker.GetStatusSnapshot().LastError?.StartsWith(error) == true && harness.Queue.Count() == queued));
        Assert.Equal(uploads, harness.BodiesTo("/ingest").Count);
    }

    [Fact]
    public async Task Host_config_from_the_server_is_applied_and_saved_only_on_change()
    {
        using var harness = new WorkerHarness(r => Json(IsTo(r, "/ingest")
            ? """{"hostConfig":{"roomOrZone":" Room 9 ","schoolId":""}}"""
            : "{}"));
        harness.WriteEnrolledConfig();

        await harness.Worker.StartAsync(CancellationToken.None);

        Assert.True(await Until(() => harness.ConfigStore.Load().RoomOrZone == "Room 9"));
        Assert.Equal("school-1", harness.ConfigStore.Load().SchoolId);
        Assert.Equal("Room 9", harness.Worker.GetStatusSnapshot().RoomOrZone);

        // A change on disk survives a cycle whose reply changes nothing (logs go out after the reply is applied).
        harness.WriteConfig(c => c.PollIntervalSeconds = 77);
        harness.Worker.TriggerSyncNow();
        // The second log upload marks the end of the second cycle, so reading 77 afterwards shows
        // the unchanged reply did not overwrite the file.
        Assert.True(await Until(() => harness.BodiesTo("/logs").Count == 2));
        Assert.Equal(77, harness.ConfigStore.Load().PollIntervalSeconds);
    }

    [Fact]
    public async Task Each_cycle_sends_a_heartbeat_with_the_log_buffers_entries_once()
    {
        using var harness = new WorkerHarness(_ => Json("{}"));
        harness.WriteEnrolledConfig();
        // Logged before the worker starts, so the entry is already buffered when the first
        // heartbeat drains the buffer.
        harness.LoggerFactory.CreateLogger("SybeLio.Tests").LogInformation("line for the server");

        await harness.Worker.StartAsync(CancellationToken.None);

        Assert.True(await Until(() => harness.BodiesTo("/logs").Count == 1));
        var logs = JsonDocument.Parse(harness.BodiesTo("/logs")[0]).RootElement;
        Assert.Equal("host-1", logs.GetProperty("hostId").GetString());
        Assert.Equal("Room 7", logs.GetProperty("diagnostics").GetProperty("roomOrZone").GetString());
        Assert.Contains(logs.GetProperty("entries").EnumerateArray(), e => e.GetProperty("message").GetString() == "line for the server");

        harness.Worker.TriggerSyncNow();
        Assert.True(await Until(() => harness.BodiesTo("/logs").Count == 2));
        // The second heartbeat must not resend an entry the first one carried.
        Assert.DoesNotContain("line for the server", harness.BodiesTo("/logs")[1]);
    }

    [Fact]
    public async Task Alert_poll_caches_a_new_alert_keeps_a_dismissed_one_away_and_clears_with_the_server()
    {
        // What the server reports on the 1st, 2nd, 3rd and later alert polls (5 s apart).
        string?[] reported = ["a-1", "a-1", "a-2", null];
        // Declared before it is assigned so the handler lambda can read the harness's recorded
        // bodies.
        WorkerHarness? harness = null;
        harness = new WorkerHarness(r =>
        {
            if (!IsTo(r, "/active-alert"))
            {
                return Json("{}");
            }
            // The count already includes the current request, so the 1st poll reads index 0
            // ("a-1"); from the 4th poll on, Math.Min pins the index at 3, for example the 5th
            // poll gives min(5, 4) - 1 = 3, which is null.
            var alert = reported[Math.Min(harness!.BodiesTo("/active-alert").Count, reported.Length) - 1];
            return Json(alert is null ? "{}" : $$$"""{"activeAlert":{"alertId":"{{{alert}}}","title":"Lockdown"}}""");
        });
        using var _ = harness;
        harness.WriteEnrolledConfig();
        string? Cached() => harness.Worker.GetStatusSnapshot().ActiveAlert?.AlertId;

        await harness.Worker.StartAsync(CancellationToken.None);

        Assert.True(await Until(() => Cached() == "a-1"));
        harness.Worker.ReportAlertStatusFromTray("a-1", "dismissed_by_user");
        // Dismissing clears the cached alert at once, without waiting for a poll.
        Assert.Null(Cached());

        var cameBack = false;
        // cameBack latches true if a-1 shows up again while waiting for a-2; the 2nd poll still
        // reports a-1, so the worker must remember the dismissal.
        Assert.True(await Until(() => (cameBack |= Cached() == "a-1") || Cached() == "a-2"));
        Assert.False(cameBack);
        // When the server reports no alert, the cached alert clears.
        Assert.True(await Until(() => Cached() is null));
        Assert.Contains(harness.BodiesTo("/alerts/status"), b => b.Contains("dismissed_by_user"));
    }
}
