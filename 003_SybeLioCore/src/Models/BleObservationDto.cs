using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// A single BLE observation as reported by a monitoring agent and stored by the server. Safety-critical identity is a
/// <see cref="AdvertisementFingerprint"/> — address-type (public vs random) is deliberately NOT the identity model.
/// </summary>
public sealed record BleObservationDto
{
    /// <summary>
    /// Each required member must be present in the JSON, or System.Text.Json throws during
    /// deserialization.
    /// </summary>
    [JsonPropertyName("bleAddress")]
    public required string BleAddress { get; init; }

    [JsonPropertyName("addressType")]
    public required string AddressType { get; init; }

    /// <summary>
    /// Kept as a string; this record does not parse or check the timestamp format.
    /// </summary>
    [JsonPropertyName("firstSeenAt")]
    public required string FirstSeenAt { get; init; }

    [JsonPropertyName("lastSeenAt")]
    public required string LastSeenAt { get; init; }

    /// <summary>
    /// The RSSI and count fields are optional; an absent field reads as 0, the same as a real 0.
    /// </summary>
    [JsonPropertyName("minRssi")]
    public int MinRssi { get; init; }

    [JsonPropertyName("maxRssi")]
    public int MaxRssi { get; init; }

    [JsonPropertyName("averageRssi")]
    public double AverageRssi { get; init; }

    [JsonPropertyName("sampleCount")]
    public int SampleCount { get; init; }

    /// <summary>Human-readable device name, if the device advertised one (convenience only, never identity).</summary>
    [JsonPropertyName("deviceName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeviceName { get; init; }

    [JsonPropertyName("fingerprint")]
    public required AdvertisementFingerprint Fingerprint { get; init; }

    [JsonPropertyName("radio")]
    public required RadioMetadata Radio { get; init; }
}
