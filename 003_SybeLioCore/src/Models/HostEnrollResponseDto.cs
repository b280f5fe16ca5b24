/*
 * Holds the enrollment reply; every property has a default, so any field missing from the JSON
 * keeps that default instead of becoming null.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

public sealed record HostEnrollResponseDto
{
    [JsonPropertyName("hostId")]
    public string HostId { get; init; } = "";

    [JsonPropertyName("schoolId")]
    public string SchoolId { get; init; } = "";

    [JsonPropertyName("computerName")]
    public string ComputerName { get; init; } = "";

    /// <summary>
    /// A missing roomOrZone reads as "Unassigned", while the other missing strings read as empty.
    /// </summary>
    [JsonPropertyName("roomOrZone")]
    public string RoomOrZone { get; init; } = "Unassigned";

    [JsonPropertyName("hostApiToken")]
    public string HostApiToken { get; init; } = "";

    [JsonPropertyName("fingerprintKey")]
    public string FingerprintKey { get; init; } = "";

    [JsonPropertyName("ingestUrl")]
    public string IngestUrl { get; init; } = "";

    /// <summary>
    /// Falls back to 30 when the reply omits it; a zero or negative value is not rejected here.
    /// </summary>
    [JsonPropertyName("pollIntervalSeconds")]
    public int PollIntervalSeconds { get; init; } = 30;
}
