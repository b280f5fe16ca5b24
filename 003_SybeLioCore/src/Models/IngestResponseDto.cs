/*
 * Immutable records that fix the JSON shape of an ingest response and of three host payloads:
 * update status, log entry and diagnostics. Wire names come from JsonPropertyName, so a C# rename
 * leaves the JSON unchanged, but editing an attribute string breaks compatibility.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// Apart from the three scalars, every member is an optional object or list that stays null when
/// the JSON omits it, so each needs a null check.
/// </summary>
public sealed record IngestResponseDto
{
    [JsonPropertyName("accepted")] public bool Accepted { get; init; }
    [JsonPropertyName("eventId")] public string? EventId { get; init; }
    [JsonPropertyName("observations")] public int Observations { get; init; }
    [JsonPropertyName("hostConfig")] public HostRemoteConfigDto? HostConfig { get; init; }
    [JsonPropertyName("pendingUpdate")] public PendingUpdateCommandDto? PendingUpdate { get; init; }
    [JsonPropertyName("activeAlert")] public ActiveEmergencyAlertDto? ActiveAlert { get; init; }
    [JsonPropertyName("activeMessageThreads")] public List<HostActiveMessageThreadDto>? ActiveMessageThreads { get; init; }
    [JsonPropertyName("pendingDiagnosticRequest")] public PendingDiagnosticRequestDto? PendingDiagnosticRequest { get; init; }
}

public sealed record HostUpdateStatusRequestDto
{
    /// <summary>
    /// System.Text.Json requires required members to be present when deserializing, and C# requires
    /// them to be set when constructing.
    /// </summary>
    [JsonPropertyName("hostId")] public required string HostId { get; init; }
    [JsonPropertyName("jobId")] public required string JobId { get; init; }
    [JsonPropertyName("status")] public required string Status { get; init; }
    /// <summary>
    /// WhenWritingNull leaves currentVersion and message out of the JSON when null, rather than
    /// writing null.
    /// </summary>
    [JsonPropertyName("currentVersion"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CurrentVersion { get; init; }
    [JsonPropertyName("message"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Message { get; init; }
}

public sealed record HostLogEntryDto
{
    [JsonPropertyName("level")] public required string Level { get; init; }
    [JsonPropertyName("category")] public required string Category { get; init; }
    [JsonPropertyName("message")] public required string Message { get; init; }
    /// <summary>
    /// Kept as a string, so its format is whatever the producer writes; nothing here parses it.
    /// </summary>
    [JsonPropertyName("occurredAt")] public required string OccurredAt { get; init; }
}

public sealed record HostDiagnosticsDto
{
    /// <summary>
    /// Defaults to an empty string, so an unset value serializes as "" rather than null.
    /// </summary>
    [JsonPropertyName("osVersion")] public string OsVersion { get; init; } = "";
    [JsonPropertyName("appVersion")] public string AppVersion { get; init; } = "";
    [JsonPropertyName("computerName")] public string ComputerName { get; init; } = "";
    [JsonPropertyName("roomOrZone")] public string? RoomOrZone { get; init; }
    [JsonPropertyName("bluetoothAdapterAddress")] public string? BluetoothAdapterAddress { get; init; }
    [JsonPropertyName("bluetoothCapabilities")] public string BluetoothCapabilities { get; init; } = "";
    [JsonPropertyName("session0Summary")] public string Session0Summary { get; init; } = "";
    [JsonPropertyName("session1Summary")] public string Session1Summary { get; init; } = "";
    /// <summary>
    /// Units exist only in the names: seconds here, megabytes as a double below.
    /// </summary>
    [JsonPropertyName("uptimeSeconds")] public long UptimeSeconds { get; init; }
    [JsonPropertyName("workingSetMb")] public double WorkingSetMb { get; init; }
    [JsonPropertyName("queuedBatches")] public int QueuedBatches { get; init; }
    [JsonPropertyName("lastPollAt")] public string? LastPollAt { get; init; }
    [JsonPropertyName("lastUploadAt")] public string? LastUploadAt { get; init; }
    [JsonPropertyName("lastError")] public string? LastError { get; init; }
}
