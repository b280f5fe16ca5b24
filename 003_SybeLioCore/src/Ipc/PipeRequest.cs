/*
 * Carries one command over a pipe as JSON. Command names the action, and the other fields are
 * optional inputs for particular commands: BLE packets with scanner state, alert id and status, or
 * staff message details. Every optional field is left out when null, so a request carries only
 * what its command sets.
 */
using System.Text.Json.Serialization;
using SybeLio.Core.Ble;

namespace SybeLio.Core.Ipc;

public sealed record PipeRequest
{
    /// <summary>
    /// The value "status" is used when the key is absent on read or the field is not set on
    /// creation.
    /// </summary>
    [JsonPropertyName("command")]
    public string Command { get; init; } = "status";

    /// <summary>
    /// Null drops the key entirely, but an empty list is still written as [].
    /// </summary>
    [JsonPropertyName("packets")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<BlePacket>? Packets { get; init; }

    [JsonPropertyName("scannerStatus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScannerStatus { get; init; }

    [JsonPropertyName("adapterAddress")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdapterAddress { get; init; }

    [JsonPropertyName("diagnostics")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Diagnostics { get; init; }

    /// <summary>Alert id for alert commands.</summary>
    [JsonPropertyName("alertId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AlertId { get; init; }

    /// <summary>Optional alert status.</summary>
    [JsonPropertyName("alertStatus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AlertStatus { get; init; }

    /// <summary>Staff message thread id.</summary>
    [JsonPropertyName("threadId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ThreadId { get; init; }

    /// <summary>Outbound staff message id.</summary>
    [JsonPropertyName("messageId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MessageId { get; init; }

    /// <summary>Staff message body.</summary>
    [JsonPropertyName("messageBody")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MessageBody { get; init; }

    /// <summary>Optional display name for the sender.</summary>
    [JsonPropertyName("senderName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SenderName { get; init; }
}
