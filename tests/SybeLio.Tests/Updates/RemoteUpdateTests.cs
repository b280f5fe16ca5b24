/*
 * Drives the worker through remote updates using the real updates folder under
 * ConfigStore.DefaultDataDirectory, with a fake server that answers ingest, update status and
 * download requests. The constructor keeps a copy of any marker already there and then clears it;
 * Dispose removes what the tests left and either restores the saved marker or deletes a folder the
 * tests created. One test pushes an update through the ingest reply; the other plants a marker as
 * a restart during an update would leave it and checks how it is reported.
 */
using System.Net;
using System.Text.Json;
using SybeLio.Core.Configuration;
using SybeLio.Tests.Configuration;
using static SybeLio.Tests.WorkerHarness;

namespace SybeLio.Tests.Updates;

/// <summary>
/// Remote updates as the worker starts them, in the data directory's updates/ folder, which the
/// executor always uses; a marker found there is put back afterwards.
/// </summary>
[Collection(DefaultDataDirectoryCollection.Name)]
public sealed class RemoteUpdateTests : IDisposable
{
    private static readonly string UpdatesDirectory = Path.Combine(ConfigStore.DefaultDataDirectory, "updates");
    private static readonly string MarkerPath = Path.Combine(UpdatesDirectory, "pending_update.json");
    /// <summary>
    /// Both fields are set by field initializers, which run before the constructor body, so they
    /// see the folder as it was before it is created and the marker deleted.
    /// </summary>
    private readonly bool _hadDirectory = Directory.Exists(UpdatesDirectory);
    private readonly byte[]? _savedMarker = File.Exists(MarkerPath) ? File.ReadAllBytes(MarkerPath) : null;

    public RemoteUpdateTests()
    {
        Directory.CreateDirectory(UpdatesDirectory);
        File.Delete(MarkerPath);
    }

    public void Dispose()
    {
        File.Delete(MarkerPath);
        File.Delete(Path.Combine(UpdatesDirectory, "setup.msi"));
        // A saved marker is written back even if the folder already existed; the folder is removed
        // only when it did not exist and nothing was saved.
        if (_savedMarker is not null)
        {
            File.WriteAllBytes(MarkerPath, _savedMarker);
        }
        else if (!_hadDirectory)
        {
            Directory.Delete(UpdatesDirectory, recursive: true);
        }
    }

    private static WorkerHarness Start(string ingestReply, HttpStatusCode reportReply = HttpStatusCode.OK)
    {
        // Routes by path suffix; the download reply is plain JSON text, so it never matches the
        // sha256 the tests send and every download fails verification.
        var harness = new WorkerHarness(r => r.RequestUri!.AbsolutePath switch
        {
            var p when p.EndsWith("/ingest", StringComparison.Ordinal) => Json(ingestReply),
            var p when p.EndsWith("/updates/status", StringComparison.Ordinal) => Json("{}", reportReply),
            var p when p.EndsWith("/download", StringComparison.Ordinal) => Json("not the installer that was hashed"),
            _ => Json("{}")
        });
        harness.WriteEnrolledConfig();
        // Wait blocks until StartAsync returns, so the worker is running before the test starts
        // polling.
        harness.Worker.StartAsync(CancellationToken.None).Wait();
        return harness;
    }

    private static List<JsonElement> Reports(WorkerHarness harness) =>
        harness.BodiesTo("/updates/status").Select(b => JsonDocument.Parse(b).RootElement).ToList();

    [Theory]
    [InlineData("1.0.10", "succeeded")]
    [InlineData("2.0.0", "downloading,failed")]
    public async Task A_pushed_update_already_installed_or_with_a_wrong_hash_is_reported_and_leaves_no_marker(string target, string statuses)
    {
        // Target 1.0.10 counts as already installed, so only succeeded is reported and nothing is
        // downloaded; 2.0.0 is downloaded, fails the hash check and is reported as downloading,
        // then failed.
        using var harness = Start($$$"""
            {"pendingUpdate":{"jobId":"job-1","targetVersion":"{{{target}}}","filename":"setup.msi","sizeBytes":33,
             "downloadUrl":"api/updates/job-1/download","sha256":"{{{new string('0', 64)}}}","installerType":"msi"}}
            """);

        Assert.True(await Until(() => Reports(harness).Any(r => r.GetProperty("status").GetString() is "succeeded" or "failed")));

        Assert.Equal(statuses, string.Join(",", Reports(harness).Select(r => r.GetProperty("status").GetString())));
        Assert.All(Reports(harness), r => Assert.Equal("job-1", r.GetProperty("jobId").GetString()));
        // A single download request is expected exactly in the case that did not succeed.
        Assert.Equal(statuses != "succeeded", harness.BodiesTo("/download").Count == 1);
        Assert.False(File.Exists(MarkerPath));
        Assert.False(File.Exists(Path.Combine(UpdatesDirectory, "setup.msi")));
    }

    [Theory]
    [InlineData("1.0.10", HttpStatusCode.OK, "succeeded")]
    [InlineData("2.0.0", HttpStatusCode.InternalServerError, "failed")]
    public async Task A_marker_from_before_a_restart_is_reported_and_removed_once_the_server_takes_it(
        string target, HttpStatusCode reportReply, string status)
    {
        // The marker as a previous run would leave it: target 1.0.10 is reported as succeeded, any
        // other target as failed, and currentVersion is 1.0.10 either way.
        File.WriteAllText(MarkerPath, $$"""
            {"JobId":"job-7","TargetVersion":"{{target}}","PreviousVersion":"1.0.9","StartedAt":"2025-01-06T08:00:00Z"}
            """);

        // The heartbeat's log upload follows the marker check in the same cycle.
        using var harness = Start("{}", reportReply);
        Assert.True(await Until(() => harness.BodiesTo("/logs").Count > 0));

        var report = Assert.Single(Reports(harness));
        Assert.Equal("job-7", report.GetProperty("jobId").GetString());
        Assert.Equal(status, report.GetProperty("status").GetString());
        Assert.Equal("1.0.10", report.GetProperty("currentVersion").GetString());
        // The marker is deleted only when the server accepts the report; a 500 leaves it on disk
        // for a later cycle.
        Assert.Equal(reportReply != HttpStatusCode.OK, File.Exists(MarkerPath));
    }
}
