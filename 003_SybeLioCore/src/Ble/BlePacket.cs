/*
 * Carries one received advertising or scan-response report: address, timing, signal strength,
 * radio and PHY settings, optional transmit power and name, and its data sections. The
 * fingerprinter reads DataSections, IsScanResponse, LocalName and TransmitPowerLevelDbm.
 */
using System;
using System.Collections.Generic;

namespace SybeLio.Core.Ble
{
    public sealed record BlePacket
    {
        public required ulong BluetoothAddress { get; init; }
        public required string AddressType { get; init; }
        public required DateTimeOffset ReceivedAt { get; init; }
        public required short Rssi { get; init; }
        public byte AdvertisingType { get; init; }
        public bool IsConnectable { get; init; }
        public bool IsScannable { get; init; }
        public bool IsLegacy { get; init; } = true;
        public bool IsScanResponse { get; init; }
        public sbyte AdvertisingSid { get; init; } = -1;
        public byte PrimaryPhy { get; init; } = 1;
        public byte SecondaryPhy { get; init; }
        public ushort PeriodicInterval { get; init; }
        public sbyte? TransmitPowerLevelDbm { get; init; }
        public string? LocalName { get; init; }
        public required IReadOnlyList<BleDataSection> DataSections { get; init; }

        public string FormattedAddress => FormatBluetoothAddress(BluetoothAddress);

        /// <summary>
        /// Uses only the low 48 bits, most significant byte first, so 0x112233445566 becomes
        /// "11:22:33:44:55:66"; any higher bits are ignored.
        /// </summary>
        public static string FormatBluetoothAddress(ulong address)
        {
            Span<byte> bytes = stackalloc byte[6];
            bytes[0] = (byte)((address >> 40) & 0xFF);
            bytes[1] = (byte)((address >> 32) & 0xFF);
            bytes[2] = (byte)((address >> 24) & 0xFF);
            bytes[3] = (byte)((address >> 16) & 0xFF);
            bytes[4] = (byte)((address >> 8) & 0xFF);
            bytes[5] = (byte)(address & 0xFF);
            return $"{bytes[0]:x2}:{bytes[1]:x2}:{bytes[2]:x2}:{bytes[3]:x2}:{bytes[4]:x2}:{bytes[5]:x2}";
        }
    }
}
