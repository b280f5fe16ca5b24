/*
 * Replies to a pipe request with a success flag, an optional message and an optional status
 * snapshot.
 */
using System.Text.Json.Serialization;
using SybeLio.Core.Models;

namespace SybeLio.Core.Ipc;

public sealed record PipeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("status")]
    public AgentStatusSnapshot? Status { get; init; }
}
