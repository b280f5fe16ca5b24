/*
 * Shapes the JSON of a classroom message thread and its messages as System.Text.Json reads and
 * writes them, with the camelCase names fixed by JsonPropertyName. A thread carries its messages
 * in a list, and every time stays a string rather than a parsed date. Properties are init-only.
 * Those the JSON omits keep their initializers: empty strings, an empty list and "normal" for
 * Priority, while the nullable times and names stay null.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// A classroom message thread visible to this host.
/// </summary>
public sealed record HostActiveMessageThreadDto
{
    [JsonPropertyName("threadId")]
    public string ThreadId { get; init; } = "";

    [JsonPropertyName("subject")]
    public string Subject { get; init; } = "";

    [JsonPropertyName("adminName")]
    public string AdminName { get; init; } = "";

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; init; }

    [JsonPropertyName("lastMessageAt")]
    public string? LastMessageAt { get; init; }

    [JsonPropertyName("messages")]
    public List<HostMessageItemDto> Messages { get; init; } = new();
}

/// <summary>
/// One message of a thread. SenderType is "admin" or "host"; Priority is "normal" or "fullscreen".
/// </summary>
public sealed record HostMessageItemDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("senderType")]
    public string SenderType { get; init; } = "";

    [JsonPropertyName("senderName")]
    public string? SenderName { get; init; }

    [JsonPropertyName("body")]
    public string Body { get; init; } = "";

    [JsonPropertyName("priority")]
    public string Priority { get; init; } = "normal";

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; init; } = "";

    [JsonPropertyName("readAt")]
    public string? ReadAt { get; init; }

    [JsonPropertyName("dismissedAt")]
    public string? DismissedAt { get; init; }

    [JsonPropertyName("dismissedBy")]
    public string? DismissedBy { get; init; }
}
