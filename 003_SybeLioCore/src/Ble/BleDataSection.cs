/*
 * Holds one advertising data structure: its type byte and raw payload.
 */
namespace SybeLio.Core.Ble
{
    public sealed record BleDataSection(byte DataType, byte[] Data);
}
