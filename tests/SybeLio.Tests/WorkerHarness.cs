using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;
using SybeLio.Core.Configuration;
using SybeLio.Core.Network;
using SybeLio.Core.Storage;
using SybeLio.Service.Identity;
using SybeLio.Service.Logging;
using SybeLio.Service.Updates;
using SybeLio.Service.Workers;

namespace SybeLio.Tests;

/// <summary>
/// A real BlePollingWorker joined as Program joins it, on a temporary data directory: config.json,
/// queue.db and agent.log live there, and HTTP goes to the handler the test supplies (503 when none).
/// </summary>
public sealed class WorkerHarness : IDisposable
{
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "sybelio-test-" + Guid.NewGuid().ToString("N"));
    public ConfigStore ConfigStore { get; }
    public LocalBatchQueue Queue { get; }
    public RemoteLogBuffer LogBuffer { get; }
    public ILoggerFactory LoggerFactory { get; }
    public HttpClient Http { get; }
    public SybeLioApiClient ApiClient { get; }
    public BlePollingWorker Worker { get; }

    /// <summary>Every request sent through <see cref="Http"/>, as its path and body, in order.</summary>
    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    public WorkerHarness(Func<HttpRequestMessage, HttpResponseMessage>? handler = null, ISecretProtector? protector = null)
    {
        Directory.CreateDirectory(DataDirectory);
        LogBuffer = new RemoteLogBuffer(Path.Combine(DataDirectory, "agent.log"));
        LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(b => b.AddProvider(LogBuffer));
        ConfigStore = new ConfigStore(Path.Combine(DataDirectory, "config.json"), protector ?? new PassThroughSecretProtector());
        Queue = new LocalBatchQueue(Path.Combine(DataDirectory, "queue.db"));
        Http = new HttpClient(new FuncHandler(handler ?? (_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)), Requests));
        ApiClient = new SybeLioApiClient(Http);
        Worker = new BlePollingWorker(
            LoggerFactory.CreateLogger<BlePollingWorker>(),
            ConfigStore,
            Queue,
            ApiClient,
            new WindowsUserSessionResolver(LoggerFactory.CreateLogger<WindowsUserSessionResolver>()),
            new InteractiveTrayLauncher(LoggerFactory.CreateLogger<InteractiveTrayLauncher>()),
            LogBuffer,
            new RemoteUpdateExecutor(LoggerFactory.CreateLogger<RemoteUpdateExecutor>(), ApiClient));
    }

    /// <summary>Edits and saves the stored config; call before the worker starts or before reload.</summary>
    public void WriteConfig(Action<AgentConfig> edit)
    {
        var config = ConfigStore.Load();
        edit(config);
        ConfigStore.Save(config);
    }

    /// <summary>Writes a config for an enrolled host on a loopback server URL.</summary>
    public void WriteEnrolledConfig(string hostId = "host-1", string token = "host-token-secret", string fingerprintKey = "fingerprint-key-secret") =>
        WriteConfig(c =>
        {
            c.ServerUrl = "http://127.0.0.1:5999";
            c.SchoolId = "school-1";
            c.RoomOrZone = "Room 7";
            ConfigStore.SetEnrolledCredentials(c, hostId, token, fingerprintKey);
        });

    /// <summary>Bodies of the requests sent so far to paths ending with <paramref name="pathEnd"/>.</summary>
    public List<string> BodiesTo(string pathEnd) =>
        Requests.Where(r => r.Path.EndsWith(pathEnd, StringComparison.Ordinal)).Select(r => r.Body).ToList();

    /// <summary>A reply with a JSON body.</summary>
    public static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body) };

    /// <summary>Checks the condition every 50 ms for up to 20 seconds; returns its last value.</summary>
    public static async Task<bool> Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50);
        }

        return condition();
    }

    public void Dispose()
    {
        try
        {
            Worker.StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(10));
        }
        catch
        {
        }

        Worker.Dispose();
        Http.Dispose();
        LoggerFactory.Dispose();
        Queue.Dispose();
        try
        {
            Directory.Delete(DataDirectory, recursive: true);
        }
        catch
        {
        }
    }

    private sealed class FuncHandler(Func<HttpRequestMessage, HttpResponseMessage> handler, ConcurrentQueue<(string, string)> requests) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            requests.Enqueue((request.RequestUri!.AbsolutePath, body));
            return handler(request);
        }
    }
}
