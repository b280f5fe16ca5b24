/*
 * Turns one received BLE packet into an AdvertisementFingerprint made of two keyed hashes plus the
 * decoded fields behind them. Compute walks the packet's data sections once. It records each
 * section's type and clamped length, and decodes the types it recognises into flags, service
 * UUIDs, name, transmit power, appearance, manufacturer id and short content headers. The
 * collected lists are then sorted and capped so that section order does not change the result.
 * They are serialised into a "key=value;" string and hashed with HMAC-SHA256 under the
 * constructor's key. The structure hash covers layout only, and the content hash adds the headers
 * and the name hash on top of it.
 */
using SybeLio.Core.Models;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SybeLio.Core.Ble;

public sealed class BleAdvertisementFingerprinter
{
    private readonly byte[] _hmacKeyBytes;

    public BleAdvertisementFingerprinter(string fingerprintKeyHex)
    {
        if (string.IsNullOrWhiteSpace(fingerprintKeyHex))
            throw new ArgumentException("Fingerprint key is required.", nameof(fingerprintKeyHex));
        // The trimmed string's UTF-8 bytes are used as the HMAC key as they stand; the text is not
        // parsed from hex, so "0a" and "0A" give different keys and different hashes.
        _hmacKeyBytes = Encoding.UTF8.GetBytes(fingerprintKeyHex.Trim());
    }

    public AdvertisementFingerprint Compute(BlePacket packet)
    {
        var adPairs = new List<ushort>(packet.DataSections.Count);
        var serviceUuids = new List<string>();
        var serviceDataUuids = new List<string>();
        var headerLines = new List<string>();
        var manufacturerId = -1;
        int? appearance = null;
        int? flags = null;
        int? txPower = packet.TransmitPowerLevelDbm;
        var localName = string.IsNullOrEmpty(packet.LocalName) ? null : packet.LocalName;

        var rawPayloadLength = 0;
        foreach (var section in packet.DataSections)
        {
            var data = section.Data;
            // Each section adds its payload length (clamped to 254) plus 2 to the running total.
            // Its type and clamped length are packed into one 16-bit value with the type in the
            // high byte: type 0xFF with 3 bytes gives 0xFF03 = 65283, so later sorting orders by
            // type, then length.
            var sectionEncodedLength = Math.Min(data.Length, 254);
            rawPayloadLength += sectionEncodedLength + 2;
            adPairs.Add((ushort)((section.DataType << 8) | sectionEncodedLength));
            switch (section.DataType)
            {
                case 0x01 when data.Length >= 1:
                    flags = data[0];
                    break;
                case 0x02 or 0x03:
                    ExtractUuids(data, 2, serviceUuids);
                    break;
                case 0x04 or 0x05:
                    ExtractUuids(data, 4, serviceUuids);
                    break;
                case 0x06 or 0x07:
                    ExtractUuids(data, 16, serviceUuids);
                    break;
                case 0x08 or 0x09:
                    // A type 0x09 section always replaces the name. A type 0x08 section only fills
                    // it when neither the packet nor an earlier section supplied one.
                    if (data.Length > 0 && (localName is null || section.DataType == 0x09))
                        localName = Encoding.UTF8.GetString(data);
                    break;
                case 0x0A when data.Length >= 1:
                    // The byte is read as signed, so 0xF4 becomes -12. This value overrides the
                    // packet's TransmitPowerLevelDbm.
                    txPower = unchecked((sbyte)data[0]);
                    break;
                case 0x16 when data.Length >= 2:
                    HandleServiceData(data, 2, serviceDataUuids, headerLines);
                    break;
                case 0x20 when data.Length >= 4:
                    HandleServiceData(data, 4, serviceDataUuids, headerLines);
                    break;
                case 0x21 when data.Length >= 16:
                    HandleServiceData(data, 16, serviceDataUuids, headerLines);
                    break;
                case 0x19 when data.Length >= 2:
                    appearance = data[0] | (data[1] << 8);
                    break;
                case 0xFF when data.Length >= 2:
                    // The id is read little-endian and followed by up to two more bytes as hex:
                    // data 34 12 AB gives id 4660 and header "m:4660:ab". With several such
                    // sections the last id wins, but each one adds a header.
                    manufacturerId = data[0] | (data[1] << 8);
                    var manufacturerPrefixLength = Math.Min(2, data.Length - 2);
                    var manufacturerPrefix = manufacturerPrefixLength > 0
                        ? Convert.ToHexString(data.AsSpan(2, manufacturerPrefixLength)).ToLowerInvariant()
                        : "";
                    headerLines.Add($"m:{manufacturerId}:{manufacturerPrefix}");
                    break;
            }
        }

        // Sorting before the cap of 32 keeps the smallest packed values and makes the result
        // independent of section order.
        adPairs.Sort(Comparer<ushort>.Default);
        if (adPairs.Count > 32)
            adPairs.RemoveRange(32, adPairs.Count - 32);

        var adTypes = new List<int>(adPairs.Count);
        var adLengths = new List<int>(adPairs.Count);
        foreach (var pair in adPairs)
        {
            adTypes.Add(pair >> 8);
            adLengths.Add(pair & 0x00FF);
        }

        // Extraction already stops at 16 entries, so the kept UUIDs are the first 16 in packet
        // order, sorted here for a stable canonical string.
        serviceUuids.Sort(StringComparer.Ordinal);
        if (serviceUuids.Count > 16)
            serviceUuids.RemoveRange(16, serviceUuids.Count - 16);
        serviceDataUuids.Sort(StringComparer.Ordinal);
        if (serviceDataUuids.Count > 16)
            serviceDataUuids.RemoveRange(16, serviceDataUuids.Count - 16);
        // Header lines are sorted for order independence but are not capped.
        headerLines.Sort(StringComparer.Ordinal);

        // The total is clamped to 1650 and reported as either the advertisement length or the
        // scan-response length, chosen by IsScanResponse; the other field is 0.
        var payloadLength = Math.Min(rawPayloadLength, 1650);
        var advertisementLength = packet.IsScanResponse ? 0 : payloadLength;
        var scanResponseLength = packet.IsScanResponse ? payloadLength : 0;

        string? localNameHash = null;
        int? localNameLength = null;
        if (!string.IsNullOrEmpty(localName))
        {
            var localNameBytes = Encoding.UTF8.GetBytes(localName);
            localNameLength = Math.Min(localNameBytes.Length, 248);
            // Only the keyed hash of the name and its byte length (capped at 248) leave this
            // method, never the text itself.
            localNameHash = ComputeHmacHex(localNameBytes);
        }

        var sb = new StringBuilder(256);
        // Absent values get fixed placeholders (-1, -128 for transmit power, 0 for name length),
        // so a missing field still writes its key. Every value is digits or hex, so ';' and '='
        // never occur inside one.
        foreach (var pair in adPairs) AppendCanonical(sb, "ad", pair.ToString());
        AppendCanonical(sb, "mfg", manufacturerId.ToString());
        foreach (var value in serviceUuids) AppendCanonical(sb, "su", value);
        foreach (var value in serviceDataUuids) AppendCanonical(sb, "sd", value);
        AppendCanonical(sb, "appearance", (appearance ?? -1).ToString());
        AppendCanonical(sb, "tx", (txPower ?? -128).ToString());
        AppendCanonical(sb, "flags", (flags ?? -1).ToString());
        AppendCanonical(sb, "nameLength", (localNameLength ?? 0).ToString());
        AppendCanonical(sb, "advLength", advertisementLength.ToString());
        AppendCanonical(sb, "scanResponseLength", scanResponseLength.ToString());
        var structureCanonicalData = sb.ToString();
        var structureHash = ComputeHmacHex(Encoding.UTF8.GetBytes(structureCanonicalData));

        // The content string extends the structure string. Two packets with the same layout but a
        // different name or payload prefixes therefore share StructureHash and differ in
        // ContentHash.
        var contentBuilder = new StringBuilder(structureCanonicalData);
        foreach (var line in headerLines) AppendCanonical(contentBuilder, "header", line);
        if (localNameHash is not null) AppendCanonical(contentBuilder, "name", localNameHash);
        var contentHash = ComputeHmacHex(Encoding.UTF8.GetBytes(contentBuilder.ToString()));

        return new AdvertisementFingerprint
        {
            StructureHash = structureHash,
            ContentHash = contentHash,
            AdTypes = adTypes,
            AdLengths = adLengths,
            ManufacturerId = manufacturerId,
            ServiceUuids = serviceUuids,
            ServiceDataUuids = serviceDataUuids,
            Appearance = appearance,
            TxPower = txPower,
            Flags = flags,
            LocalNameHash = localNameHash,
            LocalNameLength = localNameLength,
            PayloadLength = payloadLength,
            AdvertisementLength = advertisementLength,
            ScanResponseLength = scanResponseLength
        };
    }

    /// <summary>
    /// Returns the 32-byte HMAC-SHA256 of the input as 64 lowercase hex characters.
    /// </summary>
    private string ComputeHmacHex(ReadOnlySpan<byte> input)
    {
        Span<byte> hash = stackalloc byte[32];
        HMACSHA256.HashData(_hmacKeyBytes, input, hash);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void AppendCanonical(StringBuilder sb, string key, string value)
    {
        sb.Append(key).Append('=').Append(value).Append(';');
    }

    /// <summary>
    /// Callers pass data at least uuidLength long. The UUID is added only while the list holds
    /// fewer than 16 entries. The header uses the UUID bytes in wire order, not reversed: data 0F
    /// 18 64 with uuidLength 2 gives UUID "180f" and header "s:0f18:64". A section with nothing
    /// after the UUID adds no header.
    /// </summary>
    private static void HandleServiceData(
        byte[] data,
        int uuidLength,
        List<string> serviceDataUuids,
        List<string> contentHeaders)
    {
        var uuid = FormatLittleEndianUuid(data.AsSpan(0, uuidLength));
        if (serviceDataUuids.Count < 16)
            serviceDataUuids.Add(uuid);
        if (data.Length > uuidLength)
        {
            var prefixLength = Math.Min(2, data.Length - uuidLength);
            var uuidHex = Convert.ToHexString(data.AsSpan(0, uuidLength)).ToLowerInvariant();
            var prefixHex = Convert.ToHexString(data.AsSpan(uuidLength, prefixLength)).ToLowerInvariant();
            contentHeaders.Add($"s:{uuidHex}:{prefixHex}");
        }
    }

    /// <summary>
    /// Reads whole stride-sized chunks only, so trailing bytes shorter than a stride are dropped.
    /// It stops once the destination holds 16 entries.
    /// </summary>
    private static void ExtractUuids(byte[] data, int stride, List<string> destination)
    {
        for (int offset = 0; offset + stride <= data.Length && destination.Count < 16; offset += stride)
            destination.Add(FormatLittleEndianUuid(data.AsSpan(offset, stride)));
    }

    /// <summary>
    /// Reverses the little-endian wire order: 0F 18 becomes "180f", and four bytes become eight hex
    /// digits. Sixteen bytes are reversed and dashed 8-4-4-4-12. Any other length is hexed in input
    /// order without reversing.
    /// </summary>
    public static string FormatLittleEndianUuid(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 2)
        {
            var value = (ushort)(bytes[0] | (bytes[1] << 8));
            return value.ToString("x4");
        }

        if (bytes.Length == 4)
        {
            var value = bytes[0]
                | ((uint)bytes[1] << 8)
                | ((uint)bytes[2] << 16)
                | ((uint)bytes[3] << 24);
            return value.ToString("x8");
        }

        if (bytes.Length == 16)
        {
            Span<byte> bigEndian = stackalloc byte[16];
            for (int i = 0; i < 16; i++) bigEndian[i] = bytes[15 - i];
            var hex = Convert.ToHexString(bigEndian).ToLowerInvariant();
            return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
        }

        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
