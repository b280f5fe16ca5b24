/*
 * Holds a fingerprint as an immutable record that is serialized to JSON under explicit camelCase
 * property names. Callers must set the hash strings and the four lists, and can leave the rest at
 * their defaults. Nullable members drop out of the JSON when null, while the integer members are
 * always written.
 */
using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// The synthesized record equality compares the List properties by reference, so two fingerprints
/// with equal list contents but separate list instances are not equal.
/// </summary>
public sealed record AdvertisementFingerprint
{
    [JsonPropertyName("structureHash")]
    public required string StructureHash { get; init; }

    [JsonPropertyName("contentHash")]
    public required string ContentHash { get; init; }

    [JsonPropertyName("adTypes")]
    public required List<int> AdTypes { get; init; }

    [JsonPropertyName("adLengths")]
    public required List<int> AdLengths { get; init; }

    /// <summary>
    /// Defaults to -1 rather than null, so it is always written, even when never set.
    /// </summary>
    [JsonPropertyName("manufacturerId")]
    public int ManufacturerId { get; init; } = -1;

    [JsonPropertyName("serviceUuids")]
    public required List<string> ServiceUuids { get; init; }

    [JsonPropertyName("serviceDataUuids")]
    public required List<string> ServiceDataUuids { get; init; }

    /// <summary>
    /// These nullable members are left out of the output when null, so readers must treat a missing
    /// key the same as null.
    /// </summary>
    [JsonPropertyName("appearance")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Appearance { get; init; }

    [JsonPropertyName("txPower")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TxPower { get; init; }

    [JsonPropertyName("flags")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Flags { get; init; }

    [JsonPropertyName("localNameHash")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LocalNameHash { get; init; }

    [JsonPropertyName("localNameLength")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? LocalNameLength { get; init; }

    /// <summary>
    /// These three lengths default to 0 and are always written, so an unset length cannot be told
    /// apart from a real zero.
    /// </summary>
    [JsonPropertyName("payloadLength")]
    public int PayloadLength { get; init; }

    [JsonPropertyName("advertisementLength")]
    public int AdvertisementLength { get; init; }

    [JsonPropertyName("scanResponseLength")]
    public int ScanResponseLength { get; init; }
}
