/*
 * Checks the window aggregator and the keyed fingerprinter on hand-built packets, each timed as a
 * millisecond offset from one fixed T0. Packets fold into one observation per address and
 * advertisement content. A flush closes the window at the time it is given and opens the next
 * window there. The fingerprinter's hashes depend on its key and on the set of sections, but not
 * on their order.
 */
using System.Text.Json;
using SybeLio.Core.Ble;

namespace SybeLio.Tests.Ble;

/// <summary>The window and fingerprint rules the uploaded batches rest on.</summary>
public sealed class AggregatorRulesTests
{
    /// <summary>
    /// A fixed start lets the expected FirstSeenAt and LastSeenAt strings be built from the same
    /// offsets the packets use.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 6, 8, 0, 0, TimeSpan.Zero);
    private static readonly BleDataSection Flags = new(0x01, [0x06]);
    private static readonly BleDataSection Maker = new(0xFF, [0x4C, 0x00, 0x10, 0x05]);
    private static readonly BleDataSection Service = new(0x03, [0x0F, 0x18]);

    /// <summary>
    /// The defaults give one address with flags and manufacturer sections at -60 dBm, so only the
    /// arguments a test passes set one packet apart from another.
    /// </summary>
    private static BlePacket Packet(double ms, short rssi = -60, ulong address = 0xA1B2C3D4E5F6, string? name = null, BleDataSection[]? sections = null) => new()
    {
        BluetoothAddress = address,
        AddressType = "random",
        ReceivedAt = T0.AddMilliseconds(ms),
        Rssi = rssi,
        LocalName = name,
        DataSections = sections ?? [Flags, Maker]
    };

    /// <summary>
    /// Configure has to run before packets are counted; the first test shows that a packet recorded
    /// earlier lands in no observation.
    /// </summary>
    private static BleWindowAggregator Configured(bool names = false)
    {
        var aggregator = new BleWindowAggregator(T0);
        aggregator.Configure("fp-key", names);
        return aggregator;
    }

    [Fact]
    public void Repeats_of_one_advertisement_fold_into_rssi_and_interval_statistics()
    {
        var aggregator = new BleWindowAggregator(T0);
        // This packet is recorded before Configure and is left out, so the five samples asserted
        // below come only from the later packets.
        aggregator.RecordPacket(Packet(0));
        aggregator.Configure("fp-key", false);
        aggregator.RecordPacket(Packet(0, -70));
        aggregator.RecordPacket(Packet(100, -50));
        // An RSSI of 90 is counted as 20, the maximum asserted below, which makes the average (-70
        // - 50 + 20 - 80 - 60) / 5 = -48.
        aggregator.RecordPacket(Packet(400, 90));
        // Out of order, and after a gap over two minutes: samples, but no intervals.
        aggregator.RecordPacket(Packet(-10, -80));
        aggregator.RecordPacket(Packet(180_400, -60));
        // The same address with another payload is another observation.
        aggregator.RecordPacket(Packet(0, sections: [Flags]));

        // Only the 0 to 100 and 100 to 400 gaps give intervals, 100 and 300 ms. That makes the
        // mean 200, the minimum 100 and the maximum 300, and a standard deviation of 100 is the
        // population form, where the sample form would give about 141.
        var (startedAt, _, observations) = aggregator.Flush(T0.AddMinutes(5));

        Assert.Equal(T0, startedAt);
        Assert.Equal(2, observations.Count);
        var o = Assert.Single(observations, x => x.SampleCount == 5);
        Assert.Equal("a1:b2:c3:d4:e5:f6", o.BleAddress);
        Assert.Equal(-80, o.MinRssi);
        Assert.Equal(20, o.MaxRssi);
        Assert.Equal(-48, o.AverageRssi);
        Assert.Equal(T0.AddMilliseconds(-10).UtcDateTime.ToString("O"), o.FirstSeenAt);
        Assert.Equal(T0.AddMilliseconds(180_400).UtcDateTime.ToString("O"), o.LastSeenAt);
        Assert.Equal([200.0, 100.0, 100.0, 300.0], new[] { o.Radio.IntervalMeanMs, o.Radio.IntervalStdDevMs, o.Radio.IntervalMinMs, o.Radio.IntervalMaxMs });
    }

    [Fact]
    public void A_window_holds_at_most_250_keys_and_a_flush_starts_the_next()
    {
        var aggregator = Configured();
        for (ulong address = 1; address <= 260; address++)
        {
            aggregator.RecordPacket(Packet(0, address: address));
        }
        // Address 1 already has a key, so this repeat is still counted after the cap is reached
        // and its count becomes 2.
        aggregator.RecordPacket(Packet(100, address: 1));

        var (_, endedAt, observations) = aggregator.Flush(T0.AddSeconds(30));

        Assert.Equal(250, observations.Count);
        Assert.Equal(2, observations.Single(o => o.BleAddress == "00:00:00:00:00:01").SampleCount);
        // Address 260 is 0x104, one of the ten addresses past the cap, so it is dropped.
        Assert.DoesNotContain(observations, o => o.BleAddress == "00:00:00:00:01:04");
        // A flush with nothing recorded still returns a window, and that window starts where the
        // previous one ended.
        var next = aggregator.Flush(T0.AddSeconds(60));
        Assert.Equal(endedAt, next.StartedAt);
        Assert.Empty(next.Observations);
    }

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "Cart 4")]
    public void Device_names_are_sent_only_when_allowed_and_never_inside_the_fingerprint(bool allowed, string? expected)
    {
        var aggregator = Configured(allowed);
        // The padding around the name is trimmed before the name is sent.
        aggregator.RecordPacket(Packet(0, name: "  Cart 4 "));

        var observation = Assert.Single(aggregator.Flush(T0.AddSeconds(1)).Observations);

        Assert.Equal(expected, observation.DeviceName);
        Assert.DoesNotContain("Cart", JsonSerializer.Serialize(observation.Fingerprint));
        // A name hash is present even when the plaintext name is withheld.
        Assert.NotNull(observation.Fingerprint.LocalNameHash);
    }

    [Fact]
    public void Hashes_do_not_depend_on_section_order_and_tell_layout_from_content()
    {
        var fingerprinter = new BleAdvertisementFingerprinter("fp-key");
        var first = fingerprinter.Compute(Packet(0, sections: [Flags, Maker, Service]));
        var reordered = fingerprinter.Compute(Packet(0, sections: [Service, Maker, Flags]));
        var otherContent = fingerprinter.Compute(Packet(0, sections: [Flags, new BleDataSection(0xFF, [0x4C, 0x00, 0x12, 0x05]), Service]));
        var otherLayout = fingerprinter.Compute(Packet(0, sections: [Flags, Service]));
        // The sections are the same but the key differs, so the structure hash must differ and
        // hashes cannot be matched across keys.
        var otherKey = new BleAdvertisementFingerprinter("other-key").Compute(Packet(0, sections: [Flags, Maker, Service]));

        Assert.Equal((first.StructureHash, first.ContentHash), (reordered.StructureHash, reordered.ContentHash));
        Assert.Equal(first.StructureHash, otherContent.StructureHash);
        Assert.NotEqual(first.ContentHash, otherContent.ContentHash);
        Assert.NotEqual(first.StructureHash, otherLayout.StructureHash);
        Assert.NotEqual(first.StructureHash, otherKey.StructureHash);
        // AdTypes come out in ascending order whatever order the sections were given in.
        Assert.Equal([1, 3, 255], first.AdTypes);
        Assert.Equal(["180f"], first.ServiceUuids);
        Assert.Equal(76, first.ManufacturerId);
    }
}
