using System.Text.Json.Serialization;

namespace SybeLio.Core.Models;

/// <summary>
/// Decoded Bluetooth advertising/advertisement-set (ADI) metadata.
/// </summary>
public sealed record RadioMetadata
{
    /// <summary>Bluetooth advertising mode (<see cref="BluetoothAdvertisingType"/>).</summary>
    [JsonPropertyName("advertisingType")]
    public int AdvertisingType { get; init; }

    /// <summary>
    /// An absent JSON field leaves this false, which cannot be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("connectable")]
    public bool Connectable { get; init; }

    /// <summary>
    /// An absent field defaults to false here too, the same as Connectable.
    /// </summary>
    [JsonPropertyName("scannable")]
    public bool Scannable { get; init; }

    /// <summary>True for a legacy (pre-5.0) advertisement, false for an extended advertisement.</summary>
    [JsonPropertyName("legacy")]
    public bool Legacy { get; init; } = true;

    /// <summary>Advertising SID (0..15), or -1 when not present/derived.</summary>
    [JsonPropertyName("advertisingSid")]
    public int AdvertisingSid { get; init; } = -1;

    /// <summary>Primary PHY (<see cref="BluetoothPhy"/>).</summary>
    [JsonPropertyName("primaryPhy")]
    public int PrimaryPhy { get; init; } = 1;

    /// <summary>
    /// Defaults to 0, while PrimaryPhy defaults to 1; an absent JSON field keeps that default.
    /// </summary>
    [JsonPropertyName("secondaryPhy")]
    public int SecondaryPhy { get; init; }

    /// <summary>The periodic interval the agent reported (0 = unknown / not derived).</summary>
    [JsonPropertyName("periodicInterval")]
    public int PeriodicInterval { get; init; }

    /// <summary>Mean cadence (ms) derived from observation timestamps, if available.</summary>
    [JsonPropertyName("intervalMeanMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? IntervalMeanMs { get; init; }

    /// <summary>
    /// Like the other interval statistics, this is omitted from JSON when null, so readers must
    /// treat a missing field as not available.
    /// </summary>
    [JsonPropertyName("intervalStdDevMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? IntervalStdDevMs { get; init; }

    [JsonPropertyName("intervalMinMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? IntervalMinMs { get; init; }

    [JsonPropertyName("intervalMaxMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? IntervalMaxMs { get; init; }
}
