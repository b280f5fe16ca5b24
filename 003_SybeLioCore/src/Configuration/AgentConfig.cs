/*
 * Holds the agent's settings under fixed camelCase JSON keys and derives two readiness checks from
 * them. Secrets sit in the Protected* fields in the form ConfigStore's protector produces.
 * BootstrapEnrollmentKey is the one plaintext secret field, and ConfigStore.Load moves it into
 * ProtectedEnrollmentKey.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Configuration;

public sealed class AgentConfig
{
    [JsonPropertyName("serverUrl")]
    public string ServerUrl { get; set; } = "";

    [JsonPropertyName("schoolId")]
    public string SchoolId { get; set; } = "school-default";

    [JsonPropertyName("roomOrZone")]
    public string RoomOrZone { get; set; } = "Unassigned";

    /// <summary>
    /// The default of 30 applies only when the key is absent, and no range is enforced here.
    /// </summary>
    [JsonPropertyName("pollIntervalSeconds")]
    public int PollIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Default off: readable BLE device names are not included.
    /// </summary>
    [JsonPropertyName("includePlaintextDeviceNames")]
    public bool IncludePlaintextDeviceNames { get; set; }

    [JsonPropertyName("hostId")]
    public string? HostId { get; set; }

    [JsonPropertyName("protectedEnrollmentKey")]
    public string? ProtectedEnrollmentKey { get; set; }

    [JsonPropertyName("bootstrapEnrollmentKey")]
    public string? BootstrapEnrollmentKey { get; set; }

    [JsonPropertyName("protectedHostApiToken")]
    public string? ProtectedHostApiToken { get; set; }

    [JsonPropertyName("protectedFingerprintKey")]
    public string? ProtectedFingerprintKey { get; set; }

    /// <summary>
    /// All three values must be non-blank, and the enrollment key plays no part. JsonIgnore keeps
    /// these derived values out of the saved file.
    /// </summary>
    [JsonIgnore]
    public bool IsEnrolled =>
        !string.IsNullOrWhiteSpace(HostId) &&
        !string.IsNullOrWhiteSpace(ProtectedHostApiToken) &&
        !string.IsNullOrWhiteSpace(ProtectedFingerprintKey);

    /// <summary>True when a server URL is configured over HTTPS or loopback.</summary>
    [JsonIgnore]
    public bool HasServerConfig
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ServerUrl)) return false;
            // An http URL passes only when its host is loopback, such as localhost. A relative
            // string fails TryCreate.
            return Uri.TryCreate(ServerUrl, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback);
        }
    }
}
