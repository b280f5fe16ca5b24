/*
 * Carries the fields a host sends to enroll, serialized with System.Text.Json under the camelCase
 * names set on each property.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

public sealed record HostEnrollRequestDto
{
    /// <summary>
    /// SchoolId and ComputerName are required, so every object initializer must set them, and they
    /// are always written.
    /// </summary>
    [JsonPropertyName("schoolId")]
    public required string SchoolId { get; init; }

    [JsonPropertyName("computerName")]
    public required string ComputerName { get; init; }

    /// <summary>
    /// The five optional strings from here down are left out of the JSON entirely when null, rather
    /// than written as null.
    /// </summary>
    [JsonPropertyName("machineGuidHash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MachineGuidHash { get; init; }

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
}
