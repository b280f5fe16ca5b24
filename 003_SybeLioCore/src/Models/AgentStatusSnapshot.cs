/*
 * Carries a point-in-time status of the agent as an immutable record for JSON output. Defaults are
 * set so that a bare new() already gives a complete snapshot, and callers override only what they
 * know. Nested DTOs carry the logged-in user, any active alert and any message threads.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

public sealed record AgentStatusSnapshot
{
    [JsonPropertyName("serviceVersion")]
    public string ServiceVersion { get; init; } = "1.0.0";

    [JsonPropertyName("isConfigured")]
    public bool IsConfigured { get; init; }

    [JsonPropertyName("isEnrolled")]
    public bool IsEnrolled { get; init; }

    /// <summary>
    /// String members default to empty strings or fixed words instead of null, so consumers get a
    /// value even when a field was never set.
    /// </summary>
    [JsonPropertyName("schoolId")]
    public string SchoolId { get; init; } = "";

    [JsonPropertyName("hostId")]
    public string HostId { get; init; } = "";

    [JsonPropertyName("computerName")]
    public string ComputerName { get; init; } = "";

    [JsonPropertyName("roomOrZone")]
    public string RoomOrZone { get; init; } = "Unassigned";

    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; init; } = "";

    [JsonPropertyName("bluetoothStatus")]
    public string BluetoothStatus { get; init; } = "initializing";

    /// <summary>
    /// Starts as a fresh instance, so it is not null unless a caller sets it to null.
    /// </summary>
    [JsonPropertyName("loggedInUser")]
    public LoggedInUserDto LoggedInUser { get; init; } = new();

    [JsonPropertyName("pollIntervalSeconds")]
    public int PollIntervalSeconds { get; init; } = 30;

    [JsonPropertyName("currentWindowDeviceCount")]
    public int CurrentWindowDeviceCount { get; init; }

    [JsonPropertyName("lastWindowDeviceCount")]
    public int LastWindowDeviceCount { get; init; }

    [JsonPropertyName("queuedBatchCount")]
    public int QueuedBatchCount { get; init; }

    /// <summary>
    /// These nullable members have no ignore attribute, so whether null is written follows the
    /// serializer's settings, unlike ActiveAlert and ActiveMessageThreads below.
    /// </summary>
    [JsonPropertyName("lastPollAt")]
    public DateTimeOffset? LastPollAt { get; init; }

    [JsonPropertyName("lastUploadAt")]
    public DateTimeOffset? LastUploadAt { get; init; }

    [JsonPropertyName("lastError")]
    public string? LastError { get; init; }

    [JsonPropertyName("diagnostics")]
    public string? Diagnostics { get; init; }

    [JsonPropertyName("activeAlert")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ActiveEmergencyAlertDto? ActiveAlert { get; init; }

    /// <summary>
    /// Only null is left out; an empty list is still written as an empty JSON array.
    /// </summary>
    [JsonPropertyName("activeMessageThreads")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<HostActiveMessageThreadDto>? ActiveMessageThreads { get; init; }

    /// <summary>
    /// The default is taken once, when the object is built; a with-expression copy keeps the old
    /// time unless UpdatedAt is set again.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
