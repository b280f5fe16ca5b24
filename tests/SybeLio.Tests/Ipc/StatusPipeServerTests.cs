/*
 * Runs a real worker from WorkerHarness behind a fake HTTP handler, with a StatusPipeServer wired
 * to the worker's methods. The tests talk to the named pipe with one JSON request line and one
 * reply line per connection. The handler answers every call with an empty JSON object and keeps
 * the bodies posted to ingest, so a test can see what a window uploaded. InitializeAsync writes an
 * enrolled config, then starts the worker and then the server. DisposeAsync stops the server
 * before it disposes the harness.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SybeLio.Core.Ble;
using SybeLio.Core.Ipc;
using SybeLio.Service.Ipc;

namespace SybeLio.Tests.Ipc;

/// <summary>
/// The status pipe against a real worker, joined as Program joins them, spoken to the way the
/// tray's PipeClient does: one request line and one reply line per connection.
/// </summary>
public sealed class StatusPipeServerTests : IAsyncLifetime
{
    private readonly ConcurrentQueue<string> _ingestBodies = new();
    private readonly WorkerHarness _harness;
    private readonly StatusPipeServer _server;

    public StatusPipeServerTests()
    {
        // The handler runs inside the worker's HTTP calls, so it reads each body with .Result and
        // queues it in a thread-safe queue.
        _harness = new WorkerHarness(request =>
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("/ingest", StringComparison.Ordinal))
            {
                _ingestBodies.Enqueue(request.Content!.ReadAsStringAsync().Result);
            }
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}") };
        });
        var worker = _harness.Worker;
        // The server holds only delegates to the worker's methods, so every pipe answer comes from
        // this worker.
        _server = new StatusPipeServer(
            _harness.LoggerFactory.CreateLogger<StatusPipeServer>(),
            worker.GetStatusSnapshot,
            worker.TriggerSyncNow,
            worker.ReloadConfiguration,
            worker.IngestRelayedPackets,
            worker.ReportAlertStatusFromTray,
            worker.SendMessageReplyFromTrayAsync,
            worker.AckMessageThreadFromTray,
            worker.DismissMessageFromTray);
    }

    public async Task InitializeAsync()
    {
        // The worker loads its config on start, so the enrolled config has to exist before the
        // worker starts.
        _harness.WriteEnrolledConfig();
        await _harness.Worker.StartAsync(CancellationToken.None);
        await _server.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync(CancellationToken.None);
        _server.Dispose();
        _harness.Dispose();
    }

    [Fact]
    public async Task Status_request_answers_with_the_workers_snapshot()
    {
        // Room 7 is the room the harness writes into the enrolled config.
        var response = await SendAsync(new PipeRequest { Command = "status" });

        Assert.True(response.Ok);
        Assert.True(response.Status!.IsEnrolled);
        Assert.Equal("Room 7", response.Status.RoomOrZone);
    }

    [Fact]
    public async Task Relayed_packets_reach_the_next_uploaded_window()
    {
        // Packets are only taken once the worker has loaded its fingerprint key on start.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // A request with no command still returns the status. The loop polls it until a first poll
        // has happened, and the same deadline also bounds the wait for the upload below.
        while ((await SendAsync(new PipeRequest())).Status!.LastPollAt is null && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        // A heartbeat without packets still carries the tray's scanner status.
        var heartbeat = await SendAsync(new PipeRequest { Command = "ingest_packets", ScannerStatus = "active" });
        Assert.True(heartbeat.Ok);
        Assert.Equal("active", heartbeat.Status!.BluetoothStatus);

        var packets = new List<BlePacket> { Packet(0xA1B2C3D4E5F6), Packet(0x112233445566) };
        // Two distinct addresses give two observations in the next window.
        Assert.True((await SendAsync(new PipeRequest { Command = "ingest_packets", Packets = packets })).Ok);
        // sync_now triggers the upload that the loop below waits for.
        Assert.True((await SendAsync(new PipeRequest { Command = "sync_now" })).Ok);

        string? uploaded = null;
        while (uploaded is null && DateTime.UtcNow < deadline)
        {
            // The address appears in the upload in lower-case colon form.
            uploaded = _ingestBodies.FirstOrDefault(b => b.Contains("a1:b2:c3:d4:e5:f6"));
            await Task.Delay(100);
        }

        Assert.NotNull(uploaded);
        Assert.Equal(2, JsonDocument.Parse(uploaded).RootElement.GetProperty("observations").GetArrayLength());
        // The status then reports the size of that last window.
        Assert.Equal(2, (await SendAsync(new PipeRequest { Command = "status" })).Status!.LastWindowDeviceCount);
    }

    [Fact]
    public async Task Reply_with_an_empty_body_carries_the_workers_answer()
    {
        // A body of only whitespace counts as empty. The pipe passes on the worker's refusal and
        // still attaches the status.
        var response = await SendAsync(new PipeRequest { Command = "send_message_reply", ThreadId = "t-1", MessageBody = "  " });

        Assert.False(response.Ok);
        Assert.Equal("Reply message cannot be empty.", response.Message);
        Assert.NotNull(response.Status);
    }

    [Fact]
    public async Task Bad_requests_answer_not_ok_and_the_server_keeps_serving()
    {
        // A client that connects and leaves without a request.
        using (var silent = new NamedPipeClientStream(".", StatusPipeProtocol.PipeName, PipeDirection.InOut))
        {
            await silent.ConnectAsync(5000);
        }

        // The unknown command is echoed in the message, and a status comes with it.
        var unknown = await SendLineAsync("{\"command\":\"launch_rockets\"}");
        Assert.False(unknown.Ok);
        Assert.Contains("launch_rockets", unknown.Message);
        Assert.NotNull(unknown.Status);

        // A line that is not JSON still gets a reply with a message instead of a dropped
        // connection.
        var garbage = await SendLineAsync("not json");
        Assert.False(garbage.Ok);
        Assert.NotNull(garbage.Message);

        // The server must still answer after the three bad connections above.
        Assert.True((await SendAsync(new PipeRequest { Command = "status" })).Ok);
    }

    private static BlePacket Packet(ulong address) => new()
    {
        BluetoothAddress = address,
        AddressType = "public",
        ReceivedAt = DateTimeOffset.UtcNow,
        Rssi = -60,
        DataSections = [new BleDataSection(0xFF, [0x4C, 0x00, 0x02])]
    };

    private static Task<PipeResponse> SendAsync(PipeRequest request) => SendLineAsync(JsonSerializer.Serialize(request));

    /// <summary>Same framing as the tray's PipeClient, including the UTF-8 byte order mark it writes.</summary>
    private static async Task<PipeResponse> SendLineAsync(string line)
    {
        // Each request opens a new connection because the server answers one request per
        // connection.
        using var client = new NamedPipeClientStream(".", StatusPipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        // With Encoding.UTF8 the writer sends a byte order mark before the first line, which the
        // server has to cope with, and AutoFlush sends the line at once. leaveOpen lets the reader
        // and writer be disposed without closing the pipe, which the client's using owns.
        using var writer = new StreamWriter(client, Encoding.UTF8, 1024, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, true, 1024, leaveOpen: true);
        await writer.WriteLineAsync(line);
        // WaitAsync turns a server that never replies into a TimeoutException after 10 seconds
        // instead of a hung test.
        var reply = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return JsonSerializer.Deserialize<PipeResponse>(reply!)!;
    }
}
