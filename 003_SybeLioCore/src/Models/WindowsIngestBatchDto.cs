/*
 * Describes one batch of BleObservationDto entries sent for a host, tagged with host and boot IDs,
 * a sequence number and a start and end window, and serialized with System.Text.Json under the
 * names shown.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

public sealed record WindowsIngestBatchDto
{
    /// <summary>
    /// Defaults to 2 and, unlike the null-skipped fields, is always written.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 2;

    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("bootId")]
    public required string BootId { get; init; }

    /// <summary>
    /// Not required, so a batch built without it sends 0.
    /// </summary>
    [JsonPropertyName("batchSequence")]
    public long BatchSequence { get; init; }

    [JsonPropertyName("computerName")]
    public required string ComputerName { get; init; }

    [JsonPropertyName("roomOrZone")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RoomOrZone { get; init; }

    [JsonPropertyName("osVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OsVersion { get; init; }

    [JsonPropertyName("appVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AppVersion { get; init; }

    [JsonPropertyName("bluetoothAdapterAddress")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BluetoothAdapterAddress { get; init; }

    /// <summary>
    /// Always serialized, and reads "active" unless the builder sets another value.
    /// </summary>
    [JsonPropertyName("bluetoothStatus")]
    public string BluetoothStatus { get; init; } = "active";

    [JsonPropertyName("loggedInUser")]
    public required LoggedInUserDto LoggedInUser { get; init; }

    /// <summary>
    /// Both window bounds are plain strings, so no timestamp format is checked here.
    /// </summary>
    [JsonPropertyName("windowStartedAt")]
    public required string WindowStartedAt { get; init; }

    [JsonPropertyName("windowEndedAt")]
    public required string WindowEndedAt { get; init; }

    /// <summary>
    /// Required, but it may be an empty list, which serializes as [].
    /// </summary>
    [JsonPropertyName("observations")]
    public required List<BleObservationDto> Observations { get; init; }
}
