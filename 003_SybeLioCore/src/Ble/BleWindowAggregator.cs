/*
 * Collects decoded BLE packets into per-window entries and hands them out as DTOs. Configure must
 * run first, because RecordPacket drops every packet while no fingerprinter exists. RecordPacket
 * then clamps the RSSI, fingerprints the packet, and either folds it into an existing entry or
 * creates a new one. Flush turns every entry into a DTO, clears the dictionary and starts the next
 * window at the flush time. All three methods share the entry dictionary, the window start and the
 * configuration under one lock.
 */
using SybeLio.Core.Models;

namespace SybeLio.Core.Ble;

/// <summary>
/// Aggregates decoded advertisements within a window. Repeated observations with the same key
/// (address, address type, advertising SID, structure hash and content hash) fold into running
/// RSSI statistics, first/last seen timestamps, and inter-arrival statistics. New keys are
/// ignored once the window holds the maximum number of observations.
/// Thread-safe via a private lock; the caller is expected to call Flush at window boundaries.
/// </summary>
public sealed class BleWindowAggregator
{
    /// <summary>
    /// The cap counts distinct keys, not packets: once it is reached, packets for keys already
    /// present still update their entries.
    /// </summary>
    private const int MaxObservationsPerWindow = 250;

    private readonly object _sync = new();
    private readonly Dictionary<string, AggregateEntry> _entries = new(StringComparer.Ordinal);

    private DateTimeOffset _windowStartedAt;
    private BleAdvertisementFingerprinter? _fingerprinter;
    private bool _includePlaintextDeviceNames;

    public BleWindowAggregator(DateTimeOffset? initialStart = null)
    {
        _windowStartedAt = initialStart ?? DateTimeOffset.UtcNow;
    }

    public int CurrentDeviceCount
    {
        get
        {
            lock (_sync)
            {
                return _entries.Count;
            }
        }
    }

    public void Configure(string fingerprintKeyHex, bool includePlaintextDeviceNames)
    {
        lock (_sync)
        {
            // Replacing the fingerprinter leaves existing entries untouched, so a reconfigure in
            // mid-window mixes entries fingerprinted with the old key and the new one.
            _fingerprinter = new BleAdvertisementFingerprinter(fingerprintKeyHex);
            _includePlaintextDeviceNames = includePlaintextDeviceNames;
        }
    }

    public void RecordPacket(BlePacket packet)
    {
        lock (_sync)
        {
            if (_fingerprinter is null)
            {
                return;
            }

            // Readings outside the range are pinned before any statistics are updated; for
            // example, a reported -130 counts as -127 and a reported 25 counts as 20.
            var rssi = Math.Clamp((int)packet.Rssi, -127, 20);
            var fingerprint = _fingerprinter.Compute(packet);
            // Both fingerprint hashes are part of the key, so one address whose advertising
            // payload changes within a window yields separate entries, and each of them counts
            // toward the cap.
            var key = $"{packet.FormattedAddress}|{packet.AddressType}|{packet.AdvertisingSid}|{fingerprint.StructureHash}|{fingerprint.ContentHash}";

            if (_entries.TryGetValue(key, out var existing))
            {
                existing.Update(packet, rssi, _includePlaintextDeviceNames);
            }
            else
            {
                if (_entries.Count >= MaxObservationsPerWindow)
                {
                    return;
                }

                _entries[key] = new AggregateEntry(packet.FormattedAddress, packet, fingerprint, rssi, _includePlaintextDeviceNames);
            }
        }
    }

    /// <summary>
    /// Returns a stable snapshot of the aggregated observations and resets state for the next window.
    /// </summary>
    public (DateTimeOffset StartedAt, DateTimeOffset EndedAt, List<BleObservationDto> Observations) Flush(DateTimeOffset? now = null)
    {
        var endedAt = now ?? DateTimeOffset.UtcNow;

        lock (_sync)
        {
            var startedAt = _windowStartedAt;
            // Keeps the window from having negative length when the end comes before the stored
            // start, for example when a now argument is older than the previous flush.
            if (startedAt > endedAt)
            {
                startedAt = endedAt;
            }

            var observations = new List<BleObservationDto>(_entries.Count);
            foreach (var entry in _entries.Values)
            {
                observations.Add(entry.ToDto());
            }

            _entries.Clear();
            // The next window begins exactly where this one ended, so consecutive windows are
            // contiguous.
            _windowStartedAt = endedAt;

            return (startedAt, endedAt, observations);
        }
    }

    /// <summary>
    /// Per-key accumulator that is created, updated and read only under the aggregator's lock, so
    /// it does no locking of its own.
    /// </summary>
    private sealed class AggregateEntry
    {
        private readonly string _bleAddress;
        private readonly string _addressType;
        private readonly AdvertisementFingerprint _fingerprint;
        /// <summary>
        /// Radio metadata is taken from the first packet only; later packets with the same key
        /// never change it.
        /// </summary>
        private readonly byte _advertisingType;
        private readonly bool _connectable;
        private readonly bool _scannable;
        private readonly bool _legacy;
        private readonly sbyte _advertisingSid;
        private readonly byte _primaryPhy;
        private readonly byte _secondaryPhy;
        private readonly ushort _periodicInterval;

        private DateTimeOffset _firstSeenAt;
        private DateTimeOffset _lastSeenAt;
        private int _minRssi;
        private int _maxRssi;
        private long _rssiSum;
        private int _sampleCount;
        private string? _deviceName;

        private int _intervalCount;
        private double _intervalMean;
        private double _intervalM2;
        private double _intervalMax;
        /// <summary>
        /// Starts at the largest double so that the first interval sample always replaces it; ToDto
        /// reports null while no interval exists.
        /// </summary>
        private double _intervalMin = double.MaxValue;

        public AggregateEntry(
            string bleAddress,
            BlePacket packet,
            AdvertisementFingerprint fingerprint,
            int rssi,
            bool includePlaintextDeviceNames)
        {
            _bleAddress = bleAddress;
            _addressType = packet.AddressType;
            _fingerprint = fingerprint;
            _advertisingType = packet.AdvertisingType;
            _connectable = packet.IsConnectable;
            _scannable = packet.IsScannable;
            _legacy = packet.IsLegacy;
            _advertisingSid = packet.AdvertisingSid;
            _primaryPhy = packet.PrimaryPhy;
            _secondaryPhy = packet.SecondaryPhy;
            _periodicInterval = packet.PeriodicInterval;

            _firstSeenAt = packet.ReceivedAt;
            _lastSeenAt = packet.ReceivedAt;
            _minRssi = rssi;
            _maxRssi = rssi;
            _rssiSum = rssi;
            _sampleCount = 1;

            if (includePlaintextDeviceNames && !string.IsNullOrWhiteSpace(packet.LocalName))
            {
                _deviceName = SanitizeName(packet.LocalName!);
            }
        }

        public void Update(BlePacket packet, int rssi, bool includePlaintextDeviceNames)
        {
            if (packet.ReceivedAt < _firstSeenAt)
            {
                _firstSeenAt = packet.ReceivedAt;
            }

            // The delta is measured against the latest time seen before this packet. An
            // out-of-order packet therefore gives a non-positive delta and is left out of the
            // interval stats, and so is any gap over 120000 ms.
            var deltaMs = (packet.ReceivedAt - _lastSeenAt).TotalMilliseconds;
            if (deltaMs > 0 && deltaMs <= 120000)
            {
                // Welford's online algorithm for stable mean/variance over streamed inter-arrival samples.
                _intervalCount++;
                var delta = deltaMs - _intervalMean;
                _intervalMean += delta / _intervalCount;
                var delta2 = deltaMs - _intervalMean;
                // For example, arrivals at 0, 100 and 300 ms give samples 100 and 200; afterwards
                // the mean is 150 and M2 is 0 + 100 * 50 = 5000.
                _intervalM2 += delta * delta2;

                if (deltaMs < _intervalMin)
                {
                    _intervalMin = deltaMs;
                }

                if (deltaMs > _intervalMax)
                {
                    _intervalMax = deltaMs;
                }
            }

            // Last-seen only moves forward, so a late packet with an older timestamp cannot pull
            // it back.
            if (packet.ReceivedAt > _lastSeenAt)
            {
                _lastSeenAt = packet.ReceivedAt;
            }

            if (rssi < _minRssi)
            {
                _minRssi = rssi;
            }

            if (rssi > _maxRssi)
            {
                _maxRssi = rssi;
            }

            _rssiSum += rssi;
            _sampleCount += 1;

            // Keeps the first non-blank name seen for the key and ignores later ones; the flag
            // reflects the configuration in force at each call.
            if (includePlaintextDeviceNames && string.IsNullOrEmpty(_deviceName) && !string.IsNullOrWhiteSpace(packet.LocalName))
            {
                _deviceName = SanitizeName(packet.LocalName!);
            }
        }

        public BleObservationDto ToDto()
        {
            // The sample count is at least one from construction, so the division is always
            // defined; for example, -60 and -61 average to -60.5.
            var averageRssi = Math.Round((double)_rssiSum / _sampleCount, 2);
            double? intervalMean = _intervalCount > 0 ? Math.Round(_intervalMean, 2) : null;
            // This is the population deviation, M2 divided by the count, so the 5000 over two
            // samples in the example above gives 50. A single interval reports 0 and no interval
            // reports null.
            double? intervalStdDev = _intervalCount > 1 ? Math.Round(Math.Sqrt(_intervalM2 / _intervalCount), 2) : (_intervalCount == 1 ? 0 : null);
            double? intervalMin = _intervalCount > 0 ? Math.Round(_intervalMin, 2) : null;
            double? intervalMax = _intervalCount > 0 ? Math.Round(_intervalMax, 2) : null;

            return new BleObservationDto
            {
                BleAddress = _bleAddress,
                AddressType = _addressType,
                FirstSeenAt = _firstSeenAt.UtcDateTime.ToString("O"),
                LastSeenAt = _lastSeenAt.UtcDateTime.ToString("O"),
                MinRssi = _minRssi,
                MaxRssi = _maxRssi,
                AverageRssi = averageRssi,
                SampleCount = _sampleCount,
                DeviceName = _deviceName,
                Fingerprint = _fingerprint,
                Radio = new RadioMetadata
                {
                    AdvertisingType = _advertisingType,
                    Connectable = _connectable,
                    Scannable = _scannable,
                    Legacy = _legacy,
                    AdvertisingSid = _advertisingSid,
                    PrimaryPhy = _primaryPhy,
                    SecondaryPhy = _secondaryPhy,
                    PeriodicInterval = _periodicInterval,
                    IntervalMeanMs = intervalMean,
                    IntervalStdDevMs = intervalStdDev,
                    IntervalMinMs = intervalMin,
                    IntervalMaxMs = intervalMax,
                },
            };
        }

        /// <summary>
        /// Trims the name and then keeps at most 128 UTF-16 characters; callers have already
        /// rejected names that are only whitespace.
        /// </summary>
        private static string SanitizeName(string raw)
        {
            var trimmed = raw.Trim();
            if (trimmed.Length > 128)
            {
                return trimmed[..128];
            }

            return trimmed;
        }
    }
}
