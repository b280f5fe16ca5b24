/*
 * Sends one JSON request per connection over a local named pipe and reads one JSON line back as
 * the response. SendCommandAsync wraps a bare command string into a request, and any failure,
 * timeout or blank reply comes back as null instead of an exception.
 */
using System.IO.Pipes;
using System.Text.Json;
using SybeLio.Core.Ipc;

namespace SybeLio.Tray;

internal static class PipeClient
{
    public static Task<PipeResponse?> SendCommandAsync(string command, CancellationToken ct = default) =>
        SendRequestAsync(new PipeRequest { Command = command }, ct);

    public static async Task<PipeResponse?> SendRequestAsync(PipeRequest request, CancellationToken ct = default)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", StatusPipeProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waits at most 2000 ms for the server. A timeout or a cancellation throws and ends in
            // the catch below.
            await client.ConnectAsync(2000, ct);
            using var writer = new StreamWriter(client, System.Text.Encoding.UTF8, 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(client, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 1024, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            var line = await reader.ReadLineAsync(ct);
            return string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<PipeResponse>(line);
        }
        catch
        {
            return null;
        }
    }
}
