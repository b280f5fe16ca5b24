using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// Host settings the server hands back with an ingest reply; blank values are left unapplied.
/// </summary>
public sealed record HostRemoteConfigDto
{
    [JsonPropertyName("roomOrZone")]
    public string? RoomOrZone { get; init; }

    [JsonPropertyName("schoolId")]
    public string? SchoolId { get; init; }
}
