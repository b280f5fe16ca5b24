/*
 * Carries the user an agent session is attributed to as JSON; the four name fields are optional
 * and dropped from output when null, while the session state is always written.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// The logged-in Windows user an agent session is attributed to. <see cref="SessionState"/> defaults to unknown.
/// </summary>
public sealed record LoggedInUserDto
{
    [JsonPropertyName("displayName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; init; }

    [JsonPropertyName("username")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Username { get; init; }

    [JsonPropertyName("domain")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Domain { get; init; }

    [JsonPropertyName("userPrincipalName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserPrincipalName { get; init; }

    /// <summary>
    /// When incoming JSON lacks this property, deserialization leaves the initializer's value in
    /// place rather than null.
    /// </summary>
    [JsonPropertyName("sessionState")]
    public string SessionState { get; init; } = "unknown";
}
