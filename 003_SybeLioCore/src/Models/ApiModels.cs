using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// Each required member must be set in every object initializer, and System.Text.Json throws when a
/// payload being deserialized lacks any of them.
/// </summary>
public sealed record HostReplyMessageRequestDto
{
    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("threadId")]
    public required string ThreadId { get; init; }

    [JsonPropertyName("body")]
    public required string Body { get; init; }

    /// <summary>
    /// Left out of the JSON entirely when null, so the server gets no senderName key rather than an
    /// explicit null.
    /// </summary>
    [JsonPropertyName("senderName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SenderName { get; init; }
}

/// <summary>
/// Only the host and thread ids are sent; both are required in both directions.
/// </summary>
public sealed record HostAckMessagesRequestDto
{
    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("threadId")]
    public required string ThreadId { get; init; }
}

public sealed record HostDismissMessageRequestDto
{
    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("threadId")]
    public required string ThreadId { get; init; }

    /// <summary>
    /// Both optional fields are dropped from the JSON when null instead of being sent as null
    /// values.
    /// </summary>
    [JsonPropertyName("messageId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MessageId { get; init; }

    [JsonPropertyName("dismissedBy")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DismissedBy { get; init; }
}

/// <summary>
/// A structured request for device diagnostics attached to an active alert.
/// </summary>
public sealed record PendingDiagnosticRequestDto
{
    /// <summary>Unique identifier for this diagnostics request.</summary>
    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = "";

    /// <summary>Identifier or name of the person who triggered the request.</summary>
    [JsonPropertyName("requestedBy")]
    public string RequestedBy { get; init; } = "";

    /// <summary>Human-readable reason for the diagnostics request.</summary>
    [JsonPropertyName("reason")]
    public string Reason { get; init; } = "";

    /// <summary>Timestamp of when the request was made.</summary>
    [JsonPropertyName("requestedAt")]
    public string RequestedAt { get; init; } = "";
}

/// <summary>
/// Server response containing the currently active alert (if any), all host-visible
/// message threads, and any pending diagnostics request.
/// </summary>
public sealed record ActiveAlertResponseDto
{
    /// <summary>The currently active alert, or <c>null</c> when no alert is in progress.</summary>
    [JsonPropertyName("activeAlert")]
    public ActiveEmergencyAlertDto? ActiveAlert { get; init; }

    /// <summary>All host-visible message threads.</summary>
    [JsonPropertyName("activeMessageThreads")]
    public List<HostActiveMessageThreadDto>? ActiveMessageThreads { get; init; }

    /// <summary>A diagnostics request awaiting the host device's response, or <c>null</c>.</summary>
    [JsonPropertyName("pendingDiagnosticRequest")]
    public PendingDiagnosticRequestDto? PendingDiagnosticRequest { get; init; }
}

/// <summary>
/// Status is sent as a plain string, so its accepted values are set outside this type.
/// </summary>
public sealed record HostAlertStatusRequestDto
{
    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("alertId")]
    public required string AlertId { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }
}
