using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using SybeLio.Core.Ipc;
using SybeLio.Core.Models;

namespace SybeLio.Tray.Tests;

/// <summary>
/// The service's end of the status pipe: listens on StatusPipeProtocol.PipeName, serves any number
/// of connections with one JSON line each way, records every request and answers with Answer's
/// response, or, when Answer gives none, with Ok and the current Snapshot.
/// </summary>
internal sealed class FakeServicePipe : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<PipeRequest> _requests = new();
    private readonly List<NamedPipeServerStream> _instances = new();
    private readonly Task _acceptLoop;

    public FakeServicePipe(AgentStatusSnapshot? snapshot = null)
    {
        Snapshot = snapshot;
        _acceptLoop = Task.Run(AcceptLoopAsync);
    }

    public AgentStatusSnapshot? Snapshot { get; set; }

    /// <summary>Answers chosen by the test; null falls back to Ok with the Snapshot.</summary>
    public Func<PipeRequest, PipeResponse?>? Answer { get; set; }

    public PipeRequest[] Requests(string command) => _requests.Where(r => r.Command == command).ToArray();

    public PipeRequest WaitForRequest(string command, int timeoutMs = 15000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (Requests(command).FirstOrDefault() is { } request)
                return request;
            Thread.Sleep(50);
        }
        throw new TimeoutException("No " + command + " request reached the pipe.");
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // The next instance listens before the last connection is served, so clients never
            // find the name without a listener.
            var server = new NamedPipeServerStream(StatusPipeProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            lock (_instances)
            {
                if (_stop.IsCancellationRequested)
                {
                    server.Dispose();
                    return;
                }
                _instances.Add(server);
            }
            try
            {
                await server.WaitForConnectionAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                server.Dispose();
                return;
            }
            _ = Task.Run(() => ServeAsync(server));
        }
    }

    private async Task ServeAsync(NamedPipeServerStream server)
    {
        using (server)
        {
            try
            {
                using var reader = new StreamReader(server, Encoding.UTF8, true, 1024, leaveOpen: true);
                using var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(line))
                    return;
                var request = JsonSerializer.Deserialize<PipeRequest>(line!)!;
                _requests.Enqueue(request);
                var response = Answer?.Invoke(request) ?? new PipeResponse { Ok = true, Status = Snapshot };
                await writer.WriteLineAsync(JsonSerializer.Serialize(response));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        }
    }

    public void Dispose()
    {
        // Instances of one name share a listening socket that closes only with the last of them,
        // and a pending accept is not cancelled by the token, so every instance is disposed.
        lock (_instances)
        {
            _stop.Cancel();
            foreach (var server in _instances)
                server.Dispose();
        }
        _acceptLoop.Wait(5000);
    }
}
