/*
 * Upload payload for one host's diagnostic bundle. The required members must be set when the
 * record is created. RequestId is omitted when null. Bundle is typed object, so its runtime type
 * decides the shape of the JSON.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// Diagnostic bundle upload.
/// </summary>
public sealed record HostDiagnosticBundleUploadDto
{
    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("requestId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestId { get; init; }

    [JsonPropertyName("trigger")]
    public required string Trigger { get; init; }

    [JsonPropertyName("appVersion")]
    public required string AppVersion { get; init; }

    [JsonPropertyName("collectedAt")]
    public required string CollectedAt { get; init; }

    [JsonPropertyName("bundle")]
    public required object Bundle { get; init; }
}
