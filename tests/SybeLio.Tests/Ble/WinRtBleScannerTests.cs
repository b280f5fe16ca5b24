/*
 * Drives the scanner from a JSON radio file named by the process-wide BLE_STANDIN_FILE variable,
 * so adapter state, advertisements and device endpoints can be set per test without hardware. Each
 * test writes its own temp file, points the variable at it and starts the scanner. It then reads
 * what the scanner hands to its callback, which here is a queue. Because the variable is
 * process-wide, these tests sit in a collection that runs apart from all others, and each instance
 * restores the variable and deletes its file when disposed.
 */
using System.Collections.Concurrent;
using SybeLio.Core.Ble;
using SybeLio.Service.Ble;

namespace SybeLio.Tests.Ble;

/// <summary>
/// Tests that set BLE_STANDIN_FILE, the process-wide variable naming the Bluetooth radio file, run in
/// this collection, which runs alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RadioFileCollection
{
    public const string Name = "BLE_STANDIN_FILE";
}

[Collection(RadioFileCollection.Name)]
public sealed class WinRtBleScannerTests : IDisposable
{
    private const string Adapter = "\"adapter\": { \"address\": \"00:1A:7D:DA:71:13\", \"radio\": \"On\" }";
    /// <summary>
    /// The variable is read when the instance is built, before any test sets it, so Dispose can put
    /// back whatever was there, including null.
    /// </summary>
    private readonly string? _savedVariable = Environment.GetEnvironmentVariable("BLE_STANDIN_FILE");
    /// <summary>
    /// Each test instance gets a fresh file name, so a file left behind cannot feed another test.
    /// </summary>
    private readonly string _radioFile = Path.Combine(Path.GetTempPath(), "sybelio-radio-" + Guid.NewGuid().ToString("N") + ".json");
    private readonly ConcurrentQueue<BlePacket> _packets = new();
    private readonly WinRtBleScanner _scanner;

    /// <summary>
    /// The callback enqueues into a ConcurrentQueue, which the test thread reads while the scanner
    /// may still be adding to it.
    /// </summary>
    public WinRtBleScannerTests() => _scanner = new WinRtBleScanner(_packets.Enqueue);

    public void Dispose()
    {
        // The scanner is disposed before its input file and variable are taken away.
        _scanner.Dispose();
        Environment.SetEnvironmentVariable("BLE_STANDIN_FILE", _savedVariable);
        File.Delete(_radioFile);
    }

    private void UseRadio(string json)
    {
        File.WriteAllText(_radioFile, json);
        Environment.SetEnvironmentVariable("BLE_STANDIN_FILE", _radioFile);
    }

    private async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms for up to 10 seconds and then asserts once more, so a timeout fails
        // the test instead of letting it pass silently.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Advertisements_in_the_radio_file_reach_the_packet_callback_as_mapped()
    {
        // The file holds four advertisements: one at -127 dBm, a random-address beacon with TX
        // power, a named connectable device, and a scan response from that same device.
        UseRadio("{" + Adapter + ", \"advertisements\": [" +
            "{ \"address\": \"11:22:33:44:55:66\", \"rssi\": -127, \"type\": \"ConnectableUndirected\" }," +
            "{ \"address\": \"C4:7C:8D:6A:12:01\", \"addressType\": \"Random\", \"rssi\": -58, \"type\": \"NonConnectableUndirected\"," +
            "  \"txPower\": -8, \"sections\": [ { \"type\": 1, \"data\": \"1A\" }, { \"type\": 255, \"data\": \"4C0010\" } ] }," +
            "{ \"address\": \"D0:03:4B:21:9E:77\", \"rssi\": -64, \"type\": \"ConnectableUndirected\", \"name\": \"Thermo\"," +
            "  \"sections\": [ { \"type\": 3, \"data\": \"0F18\" } ] }," +
            "{ \"address\": \"D0:03:4B:21:9E:77\", \"rssi\": -66, \"type\": \"ScanResponse\", \"sections\": [] } ] }");

        await _scanner.EnsureStartedAsync();
        Assert.Equal("active", _scanner.Status);
        Assert.Equal("00:1a:7d:da:71:13", _scanner.AdapterAddress);
        // The test waits only for the scan response and then expects the other advertisements to
        // be in the queue already.
        await WaitUntil(() => _packets.Any(p => p.IsScanResponse));

        var packets = _packets.ToArray();
        // Readings at -127 dBm are dropped.
        Assert.DoesNotContain(packets, p => p.BluetoothAddress == 0x112233445566);
        var beacon = packets.First(p => p.BluetoothAddress == 0xC47C8D6A1201);
        // AddressType comes out in lower case. A non-connectable undirected advertisement maps to
        // type 3, is neither connectable nor scannable, is legacy and keeps its TX power.
        Assert.Equal(("random", (short)-58, (byte)3, (sbyte?)-8), (beacon.AddressType, beacon.Rssi, beacon.AdvertisingType, beacon.TransmitPowerLevelDbm));
        Assert.Equal((false, false, true, false), (beacon.IsConnectable, beacon.IsScannable, beacon.IsLegacy, beacon.IsScanResponse));
        Assert.Null(beacon.LocalName);
        Assert.Equal(new[] { (byte)1, (byte)255 }, beacon.DataSections.Select(s => s.DataType));
        Assert.Equal(new byte[] { 0x4C, 0x00, 0x10 }, beacon.DataSections[1].Data);
        // ReceivedAt is stamped when the packet is handled rather than read from the file, so the
        // test only checks that it is recent.
        Assert.True(DateTimeOffset.UtcNow - beacon.ReceivedAt < TimeSpan.FromSeconds(15));

        var named = packets.First(p => p.BluetoothAddress == 0xD0034B219E77 && !p.IsScanResponse);
        // With no addressType in the file the address is public. A connectable undirected
        // advertisement counts as both connectable and scannable, and a missing txPower gives
        // null.
        Assert.Equal(("public", "Thermo", true, true, (sbyte?)null), (named.AddressType, named.LocalName, named.IsConnectable, named.IsScannable, named.TransmitPowerLevelDbm));
        Assert.Equal(new byte[] { 0x0F, 0x18 }, Assert.Single(named.DataSections).Data);
        var response = packets.First(p => p.IsScanResponse);
        // A scan response maps to type 4 and is neither connectable nor scannable.
        Assert.Equal(((byte)4, false, false), (response.AdvertisingType, response.IsConnectable, response.IsScannable));
    }

    [Fact]
    public async Task A_connected_endpoint_is_emitted_by_EmitLiveAepSnapshot()
    {
        // The file holds a connected, paired BLE endpoint and a disconnected classic endpoint,
        // whose Added events are counted separately.
        UseRadio("{" + Adapter + ", \"endpoints\": [" +
            "{ \"id\": \"BluetoothLE#BluetoothLE00:1a:7d:da:71:13-e8:4f:25:10:aa:02\", \"name\": \"Keyboard\", \"protocol\": \"ble\"," +
            "  \"properties\": { \"System.Devices.Aep.IsConnected\": true, \"System.Devices.Aep.IsPaired\": true," +
            "    \"System.Devices.Aep.SignalStrength\": -52, \"System.Devices.Aep.Bluetooth.Le.Appearance\": 961," +
            "    \"System.Devices.Aep.Bluetooth.Le.AddressType\": 0 } }," +
            "{ \"id\": \"Bluetooth#Bluetooth00:1a:7d:da:71:13-f0:99:b6:01:02:03\", \"name\": \"Headset\", \"protocol\": \"classic\"," +
            "  \"properties\": { \"System.Devices.Aep.DeviceAddress\": \"f0:99:b6:01:02:03\", \"System.Devices.Aep.IsConnected\": false," +
            "    \"System.Devices.Aep.IsPaired\": true } } ] }");

        await _scanner.EnsureStartedAsync();
        // The Added event of the connected endpoint emits it once; the snapshot is then the only source.
        await WaitUntil(() => _scanner.AepEventsReceived == 1 && _scanner.ClassicEventsReceived == 1 && !_packets.IsEmpty);
        // Clears the packet the Added event produced, so the single packet checked next can only
        // have come from the snapshot.
        while (_packets.TryDequeue(out _)) { }

        _scanner.EmitLiveAepSnapshot();

        var packet = Assert.Single(_packets);
        // The address is the part of the endpoint id after the dash. AddressType 0 maps to
        // public_identity, and SignalStrength becomes the RSSI.
        Assert.Equal((0xE84F2510AA02UL, "public_identity", (short)-52), (packet.BluetoothAddress, packet.AddressType, packet.Rssi));
        Assert.Equal("Keyboard", packet.LocalName);
        // Appearance 961 is 0x03C1, and it is carried as section 0x19 with its low byte first.
        Assert.Equal(new byte[] { 0xC1, 0x03 }, packet.DataSections.Single(s => s.DataType == 0x19).Data);
    }

    [Theory]
    [InlineData("{\"adapter\": { \"address\": \"00:1A:7D:DA:71:13\", \"radio\": \"Off\" } }", "disabled")]
    [InlineData("{\"adapter\": { \"address\": \"00:1A:7D:DA:71:13\", \"lowEnergy\": false } }", "unavailable")]
    [InlineData(null, "unavailable")]
    public async Task Adapter_state_decides_the_scanner_status(string? radioFile, string expected)
    {
        // Null clears the variable, so the scanner finds no radio file at all.
        if (radioFile is null) Environment.SetEnvironmentVariable("BLE_STANDIN_FILE", null);
        else UseRadio(radioFile);

        await _scanner.EnsureStartedAsync();

        // A radio that is Off gives disabled, while an adapter with no low-energy support or a
        // missing file gives unavailable.
        Assert.Equal(expected, _scanner.Status);
    }
}
