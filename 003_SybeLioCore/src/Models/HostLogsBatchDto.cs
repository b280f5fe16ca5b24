/*
 * Upload payload for a batch of one host's log entries. HostId and Entries are required at
 * creation, and Diagnostics is omitted from the JSON when null.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// Batch of agent log lines for upload.
/// </summary>
public sealed record HostLogsBatchDto
{
    [JsonPropertyName("hostId")]
    public required string HostId { get; init; }

    [JsonPropertyName("diagnostics")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HostDiagnosticsDto? Diagnostics { get; init; }

    [JsonPropertyName("entries")]
    public required List<HostLogEntryDto> Entries { get; init; }
}
