using SybeLio.Core.Models;

namespace SybeLio.Tray.Tests.Tray;

/// <summary>The tray icon and its poll loop: tooltip, scanner relay, Check Status Now and Hide Tray Icon.</summary>
public sealed class TrayIconTests
{
    /// <summary>
    /// This is the baseline fully ready snapshot, and the tests derive variants from it with
    /// `with`.
    /// </summary>
    private static readonly AgentStatusSnapshot Ready = new()
    {
        IsConfigured = true,
        IsEnrolled = true,
        BluetoothStatus = "active",
        RoomOrZone = "Room 12",
    };

    [Fact]
    public void Tooltip_and_icon_follow_each_snapshot()
    {
        using var pipe = new FakeServicePipe(Ready with { IsEnrolled = false });
        using var tray = new TrayUiThread();
        // Expected icons are the tray's own instances, so comparisons are by reference.
        var (green, amber, red) = (tray.Field<Icon>("_greenIcon"), tray.Field<Icon>("_amberIcon"), tray.Field<Icon>("_redIcon"));
        var title = "Shelter in place now: severe weather warning for the whole campus";
        var unread = new List<HostActiveMessageThreadDto> { new() { ThreadId = "t1", UnreadCount = 2 }, new() { ThreadId = "t2", UnreadCount = 1 } };
        // Sets the next snapshot, then waits until the tooltip and the icon both match, because
        // the update arrives on a later poll.
        void Expect(AgentStatusSnapshot? snapshot, string tooltip, Icon icon)
        {
            pipe.Snapshot = snapshot;
            tray.WaitUntil(() => tray.Icon.Text == tooltip && tray.Icon.Icon == icon, "\"" + tooltip + "\"");
        }

        Expect(pipe.Snapshot, "SybeLio — Connecting to Campus", amber);
        Expect(Ready with { BluetoothStatus = "disabled" }, "SybeLio — Bluetooth Turned Off", amber);
        Expect(Ready, "SybeLio — Protected (Room 12)", green);
        Expect(Ready with { RoomOrZone = "Unassigned" }, "SybeLio — Protected", green);
        // The unread counts add up across threads: 2 + 1 = 3.
        Expect(Ready with { ActiveMessageThreads = unread }, "SybeLio — 3 Unread Messages", green);
        // A long alert title appears cut to its first 63 characters, prefix included.
        Expect(Ready with { ActiveAlert = new() { AlertId = "a1", Title = title } }, ("SybeLio — " + title).Substring(0, 63), red);
        // With no snapshot at all, the tray shows Connecting... in red.
        Expect(null, "SybeLio — Connecting...", red);
    }

    [Fact]
    public void Each_tick_relays_the_scanners_packets_and_status_at_most_500_packets_a_time()
    {
        // 600 advertisements heard each second the stand-in reads its radio file.
        var radioFile = Path.Combine(Path.GetTempPath(), "sybelio-tray-radio-" + Guid.NewGuid().ToString("N") + ".json");
        var advertisement = "{ \"address\": \"C4:7C:8D:6A:12:01\", \"rssi\": -58, \"sections\": [ { \"type\": 255, \"data\": \"4C0010\" } ] }";
        File.WriteAllText(radioFile, "{ \"adapter\": { \"address\": \"00:1A:7D:DA:71:13\", \"radio\": \"On\" }, \"advertisements\": [" +
            string.Join(",", Enumerable.Repeat(advertisement, 600)) + "] }");
        // The variable is process-wide, so its old value is saved and restored in finally so that
        // other tests are not affected.
        var savedVariable = Environment.GetEnvironmentVariable("BLE_STANDIN_FILE");
        Environment.SetEnvironmentVariable("BLE_STANDIN_FILE", radioFile);
        try
        {
            using var pipe = new FakeServicePipe(Ready);
            using var tray = new TrayUiThread();

            // Requests with no packets are ignored, so this waits for two ticks that actually
            // relayed packets.
            tray.WaitUntil(() => pipe.Requests("ingest_packets").Count(r => r.Packets?.Count > 0) >= 2, "two ticks with packets");
            var relays = pipe.Requests("ingest_packets").Where(r => r.Packets?.Count > 0).ToArray();
            // The adapter address arrives in lower case.
            Assert.All(relays, r => Assert.Equal(("active", "00:1a:7d:da:71:13"), (r.ScannerStatus, r.AdapterAddress)));
            // The colon-separated address is parsed as a 48-bit number, and the RSSI as a short.
            Assert.All(relays.SelectMany(r => r.Packets!), p => Assert.Equal((0xC47C8D6A1201UL, (short)-58), (p.BluetoothAddress, p.Rssi)));
            // 600 advertisements are heard, but no request carries more than 500.
            Assert.Equal(500, relays.Max(r => r.Packets!.Count));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BLE_STANDIN_FILE", savedVariable);
            File.Delete(radioFile);
        }
    }

    [Fact]
    public void Check_Status_Now_sends_sync_now()
    {
        using var pipe = new FakeServicePipe(Ready);
        using var tray = new TrayUiThread();

        tray.ClickMenu("Check Status Now");

        pipe.WaitForRequest("sync_now");
    }

    [Fact]
    public void Hide_Tray_Icon_ends_the_tray()
    {
        using var pipe = new FakeServicePipe(Ready);
        using var tray = new TrayUiThread();
        var icon = tray.Icon;

        tray.ClickMenu("Hide Tray Icon");

        // Hiding the icon must end the tray's message loop and leave the icon invisible.
        Assert.True(tray.Ended(10000), "The tray's message loop did not end.");
        Assert.False(icon.Visible);
    }
}
