using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// The emergency alert the server reports as active for this host.
/// </summary>
public sealed record ActiveEmergencyAlertDto
{
    [JsonPropertyName("alertId")]
    public string AlertId { get; init; } = "";

    [JsonPropertyName("alertType")]
    public string? AlertType { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("subtitle")]
    public string Subtitle { get; init; } = "";

    [JsonPropertyName("message")]
    public string Message { get; init; } = "";

    [JsonPropertyName("issuedAt")]
    public string IssuedAt { get; init; } = "";
}
