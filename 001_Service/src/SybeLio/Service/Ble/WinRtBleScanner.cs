/*
 * Watches Bluetooth through three WinRT sources and turns what it sees into BlePacket values
 * handed to the constructor callback. EnsureStartedAsync checks the default adapter and its radio,
 * then, under _sync, starts two association-endpoint DeviceWatchers and one advertisement watcher.
 * Calling it again recreates any watcher that is no longer running, and it cycles the
 * advertisement scan mode while no packets have arrived. Advertisement events become packets
 * directly. Endpoint events update a TrackedAepDevice in _aepDevices and emit a synthetic packet
 * once the device has an address and meets the emit rules. StopWatchers, also reached through
 * Dispose, tears everything down and clears the tracked devices.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using SybeLio.Core.Ble;

namespace SybeLio.Service.Ble;

/// <summary>
/// WinRT <see cref="BluetoothLEAdvertisementWatcher"/> + Advanced Enumeration API
/// (BLE AEP <c>{bb7bb05e-…}</c> and Classic BT AEP <c>{e0cbf06c-…}</c>) wrapper.
///
/// AdvWatcher: raw advertisements, forwarded as <see cref="BlePacket"/>s.
///
/// AEP: connection state, presence, signal strength, pairing, address type and
/// GAP <b>Appearance</b> per endpoint; devices with a known BD_ADDR are forwarded
/// as synthetic <see cref="BlePacket"/>s.
/// </summary>
public sealed class WinRtBleScanner : IDisposable
{
    /// <summary>
    /// Query string passed as the filter to DeviceInformation.CreateWatcher; it limits the BLE
    /// endpoint watcher to endpoints with this protocol id.
    /// </summary>
    private const string BleAepSelector =
        "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";

    /// <summary>
    /// Same kind of filter for the classic endpoint watcher, differing only in the protocol id.
    /// </summary>
    private const string ClassicBtAepSelector =
        "(System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\")";

    /// <summary>
    /// Property keys requested by both endpoint watchers. ProcessAepEvent looks up exactly these
    /// keys in the Added and Updated property bags, so reading a new key there also means adding it
    /// here.
    /// </summary>
    private static readonly string[] AepRequestedProperties =
    [
        "System.Devices.Aep.DeviceAddress",
        "System.Devices.Aep.SignalStrength",
        "System.Devices.Aep.IsPresent",
        "System.Devices.Aep.IsConnected",
        "System.Devices.Aep.IsPaired",
        "System.Devices.Aep.Bluetooth.Le.IsConnectable",
        "System.Devices.Aep.Bluetooth.Le.Appearance",
        "System.Devices.Aep.Bluetooth.Le.AddressType",
    ];

    /// <summary>
    /// Receives packets from both the advertisement path and the endpoint path. It is called from
    /// watcher event handlers, and for endpoint packets it runs while that device's lock is held.
    /// </summary>
    private readonly Action<BlePacket> _onPacket;
    /// <summary>
    /// Optional log sink; every use goes through ?., so null turns logging off.
    /// </summary>
    private readonly Action<string>? _log;
    /// <summary>
    /// Current advertisement watcher, or null after it was stopped or failed to start; it is
    /// swapped only while _sync is held.
    /// </summary>
    private BluetoothLEAdvertisementWatcher? _advWatcher;

    // BLE and Classic BT AEP watchers.
    private DeviceWatcher? _bleAepWatcher;
    private DeviceWatcher? _classicAepWatcher;

    /// <summary>
    /// Null until EnsureStartedAsync finds an adapter with LE support.
    /// </summary>
    private volatile string? _adapterAddress;
    /// <summary>
    /// Holds only the most recent failure text, from any path; DiagnosticSummary appends it only
    /// when it is non-empty.
    /// </summary>
    private volatile string? _lastDiagnosticError;
    /// <summary>
    /// These counters are changed with Interlocked because handlers run on event threads. None of
    /// them is reset, even by StopWatchers, so once the first advertisement is counted, the checks
    /// that require AdvPacketsReceived == 0 stay false.
    /// </summary>
    private long _advPacketsReceived;
    private long _aepEventsReceived;
    private long _classicEventsReceived;
    /// <summary>
    /// Incremented by both HandleAdvertisementReceived and RecordAepError, so it counts failures
    /// from all three watchers.
    /// </summary>
    private long _advHandlerErrors;

    /// <summary>Index in the advertisement watcher's scan-mode cycle.</summary>
    private int _scanModeIndex;

    /// <summary>
    /// Set on each successful EnsureStartedAsync from the adapter; it decides whether the scan-mode
    /// cycle has three modes or two.
    /// </summary>
    private bool _supportsExtended;
    /// <summary>
    /// True only while the current advertisement watcher was started with
    /// AllowExtendedAdvertisements; cleared whenever that watcher is stopped or a start fails.
    /// </summary>
    private volatile bool _extendedActive;
    /// <summary>
    /// Guards the watcher fields and the scan-mode index, and every *Unsafe method expects it held.
    /// Per-device state uses each TrackedAepDevice as its own lock instead.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by the DeviceInformation id, ignoring case. An entry is created on the first Added or
    /// Updated event for an id, dropped by Removed, and emptied by StopWatchers.
    /// </summary>
    private readonly ConcurrentDictionary<string, TrackedAepDevice> _aepDevices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the values "initializing", "unavailable", "disabled", "active" or "error"; written by
    /// EnsureStartedAsync and HandleAdvWatcherStopped.
    /// </summary>
    private volatile string _status = "initializing";
    private volatile string _adapterCaps = "";
    /// <summary>
    /// Start time of the current advertisement watcher; the 25 s no-packet window is measured from
    /// it.
    /// </summary>
    private DateTimeOffset _lastCycleAt = DateTimeOffset.MinValue;

    /// <summary>
    /// onPacket is not checked; a null delegate would throw at the first packet, and the handlers
    /// would record that as an error.
    /// </summary>
    public WinRtBleScanner(Action<BlePacket> onPacket, Action<string>? log = null)
    {
        _onPacket = onPacket;
        _log = log;
    }

    public string Status => _status;
    public string? AdapterAddress => _adapterAddress;
    public string CapabilitiesSummary => _adapterCaps;
    /// <summary>Number of advertisements received by the advertisement watcher.</summary>
    public long AdvPacketsReceived => Interlocked.Read(ref _advPacketsReceived);
    public long AepEventsReceived => Interlocked.Read(ref _aepEventsReceived);
    public long ClassicEventsReceived => Interlocked.Read(ref _classicEventsReceived);

    /// <summary>
    /// Counts the devices EmitLiveAepSnapshot would emit: connected and with a known address.
    /// </summary>
    public int ConnectedAepCount => _aepDevices.Values.Count(d => d.IsConnected && d.BluetoothAddress != 0);

    /// <summary>Human-readable diagnostic for log and status JSON.</summary>
    public string DiagnosticSummary =>
        $"adv={AdvPacketsReceived},aep={AepEventsReceived},br={ClassicEventsReceived}," +
        $"conn={ConnectedAepCount},err={Interlocked.Read(ref _advHandlerErrors)},mode={_scanModeIndex},extOn={_extendedActive},caps={_adapterCaps}"
        + (string.IsNullOrEmpty(_lastDiagnosticError) ? "" : ",lastErr=" + _lastDiagnosticError);

    /// <summary>
    /// Can be called repeatedly. Each call re-reads the adapter and radio, and leaves running
    /// watchers alone. Cancellation surfaces as OperationCanceledException; any other exception
    /// sets status "error" and is only logged.
    /// </summary>
    public async Task EnsureStartedAsync(CancellationToken ct = default)
    {
        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync().AsTask(ct);
            // Returns without stopping watchers that are already running, so an earlier "active"
            // session keeps its watchers while status reads "unavailable".
            if (adapter == null || !adapter.IsLowEnergySupported)
            {
                _status = "unavailable";
                _lastDiagnosticError = adapter == null ? "No default BluetoothAdapter" : "IsLowEnergySupported=false";
                _log?.Invoke(_lastDiagnosticError);
                return;
            }
            _adapterAddress = BlePacket.FormatBluetoothAddress(adapter.BluetoothAddress);
            _supportsExtended = TryGetExtendedSupport(adapter);
            // Example result: "le=True;cen=True;ext=False", later extended with ";rad=On" or
            // ";rad=skip". It is reassigned on every call, so these suffixes never pile up.
            _adapterCaps =
                $"le={adapter.IsLowEnergySupported};cen={adapter.IsCentralRoleSupported};ext={_supportsExtended}";
            try
            {
                // A failing radio query is not fatal: caps gets ";rad=skip" and the watchers are
                // still started.
                var radio = await adapter.GetRadioAsync().AsTask(ct);
                if (radio != null)
                {
                    _adapterCaps += $";rad={radio.State}";
                    // A radio that is not On stops all watchers and clears tracked devices; a
                    // later call with the radio on starts them again.
                    if (radio.State != Windows.Devices.Radios.RadioState.On)
                    {
                        _status = "disabled";
                        _lastDiagnosticError = $"Radio state is {radio.State}";
                        _log?.Invoke(_lastDiagnosticError);
                        StopWatchers();
                        return;
                    }
                }
            }
            catch (Exception re) { _adapterCaps += ";rad=skip"; _log?.Invoke("GetRadioAsync skipped: " + re.Message); }
            // Status becomes "active" even if one of these starts failed, because each Ensure
            // method catches its own exceptions; such failures show only in _lastDiagnosticError
            // and the log.
            lock (_sync)
            {
                EnsureBleAepWatcherStartedUnsafe();
                EnsureClassicAepWatcherStartedUnsafe();
                EnsureAdvWatcherStartedUnsafe();
                _status = "active";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _status = "error";
            _lastDiagnosticError = ex.GetType().Name + ": " + ex.Message;
            _log?.Invoke("WinRT BLE scanner error: " + _lastDiagnosticError);
        }
    }

    /// <summary>
    /// Emits synthetic packets from AEP-tracked state for every connected device
    /// with a known address.
    /// </summary>
    public void EmitLiveAepSnapshot()
    {
        // TrackedAepDevice is not thread-safe; snapshot under the same lock the
        // AEP event handlers use (they mutate state under lock (d)).
        foreach (var device in _aepDevices.Values)
        {
            // Same lock object ProcessAepEvent takes, so a snapshot never reads a half-applied
            // update. Each emitted packet gets the current time as ReceivedAt.
            lock (device)
            {
                if (device.BluetoothAddress == 0 || !device.IsConnected) continue;
                EmitTrackedAepDevice(device);
            }
        }
    }

    /// <summary>
    /// Reading this property may throw on some stacks; that case counts as no extended support and
    /// shrinks the mode cycle to two modes.
    /// </summary>
    private static bool TryGetExtendedSupport(BluetoothAdapter adapter)
    {
        try { return adapter.IsExtendedAdvertisingSupported; }
        catch { return false; }
    }

    /// <summary>
    /// Registers added/updated/removed handlers on the Advanced Enumeration watcher and starts it.
    /// Caller must hold <see cref="_sync"/>.
    /// </summary>
    private void EnsureBleAepWatcherStartedUnsafe()
    {
        // Started and EnumerationCompleted both count as running; any other status leads to
        // teardown and a new watcher.
        if (_bleAepWatcher is not null &&
            (_bleAepWatcher.Status == DeviceWatcherStatus.Started ||
             _bleAepWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
            return;

        // Unhooks the old watcher's handlers before replacing it, so it cannot keep sending events
        // into this instance.
        StopDeviceWatcherUnsafe(ref _bleAepWatcher, isClassic: false);

        try
        {
            // Advanced Enumeration watcher for BLE association endpoints, requesting
            // connection state (IsConnected), signal strength (SignalStrength), presence
            // (IsPresent), and BLE appearance (Bluetooth.Le.Appearance).
            var watcher = DeviceInformation.CreateWatcher(
                BleAepSelector,
                AepRequestedProperties,
                DeviceInformationKind.AssociationEndpoint);

            // Added and Updated both feed ProcessAepEvent with isClassic false; Removed is shared
            // with the classic watcher because it only drops an entry by id.
            watcher.Added   += HandleBleAepAdded;
            watcher.Updated += HandleBleAepUpdated;
            watcher.Removed += HandleAepRemoved;
            watcher.Stopped += (_, _) => _log?.Invoke("AEP BLE DeviceWatcher stopped.");

            // Handlers are attached before Start so the initial enumeration's Added events are not
            // missed.
            watcher.Start();
            // Assigned only after Start succeeds; on failure the field stays null, so the next
            // EnsureStartedAsync tries again.
            _bleAepWatcher = watcher;
            _log?.Invoke("AEP BLE DeviceWatcher started.");
        }
        catch (Exception ex)
        {
            // The "AEP:" prefix tells this failure apart from the classic watcher's "BR:".
            _lastDiagnosticError = "AEP:" + ex.Message;
            _log?.Invoke("AEP BLE DeviceWatcher failed to start: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors the BLE endpoint watcher, using the classic selector and the classic Added and
    /// Updated handlers.
    /// </summary>
    private void EnsureClassicAepWatcherStartedUnsafe()
    {
        if (_classicAepWatcher is not null &&
            (_classicAepWatcher.Status == DeviceWatcherStatus.Started ||
             _classicAepWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
            return;

        StopDeviceWatcherUnsafe(ref _classicAepWatcher, isClassic: true);

        try
        {
            var watcher = DeviceInformation.CreateWatcher(
                ClassicBtAepSelector,
                AepRequestedProperties,
                DeviceInformationKind.AssociationEndpoint);

            watcher.Added += HandleClassicAepAdded;
            watcher.Updated += HandleClassicAepUpdated;
            watcher.Removed += HandleAepRemoved;
            watcher.Stopped += (_, _) => _log?.Invoke("AEP Classic BT DeviceWatcher stopped.");

            watcher.Start();
            _classicAepWatcher = watcher;
            _log?.Invoke("AEP Classic BT DeviceWatcher started.");
        }
        catch (Exception ex)
        {
            _lastDiagnosticError = "BR:" + ex.Message;
            _log?.Invoke("AEP Classic BT DeviceWatcher failed to start: " + ex.Message);
        }
    }

    /// <summary>
    /// Caller must hold <see cref="_sync"/>. Starts the advertisement watcher; if it is already
    /// running but has received no packets for 25 s, restarts it in the next scan mode.
    /// With extended advertising support: 0 = active + extended, 1 = active, 2 = passive.
    /// Without: 0 = active, 1 = passive.
    /// </summary>
    private void EnsureAdvWatcherStartedUnsafe()
    {
        // Only a Started watcher is kept; the branch below decides whether it has gone silent long
        // enough to replace.
        if (_advWatcher is not null &&
            _advWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
        {
            // Cycle example with extended support: mode 0, then 1, then 2, then back to 0, with
            // each step taken only after 25 s without packets. The check runs only when
            // EnsureStartedAsync is called, so step timing depends on how often the caller calls
            // it.
            if (AdvPacketsReceived == 0 &&
                DateTimeOffset.UtcNow - _lastCycleAt > TimeSpan.FromSeconds(25))
            {
                int modeCount = _supportsExtended ? 3 : 2;
                _scanModeIndex = (_scanModeIndex + 1) % modeCount;
                _log?.Invoke($"0 adv packets after 25s; cycling AdvWatcher to mode {_scanModeIndex}.");
                StopAdvWatcherUnsafe();
            }
            else
            {
                return;
            }
        }
        else
        {
            // Watcher is null or not Started, for example after a stop event; drop it and build a
            // fresh one in the current mode.
            StopAdvWatcherUnsafe();
        }

        try
        {
            // Mode mapping example: with extended support, index 0 gives active plus extended, 1
            // gives active, 2 gives passive. Without extended support, 0 gives active and 1 gives
            // passive.
            bool wantScanResponse = _supportsExtended && _scanModeIndex == 0;
            bool passive = _supportsExtended ? _scanModeIndex == 2 : _scanModeIndex == 1;

            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = passive
                    ? BluetoothLEScanningMode.Passive
                    : BluetoothLEScanningMode.Active,
                AllowExtendedAdvertisements = wantScanResponse,
            };
            // Handlers are attached before Start so early advertisements are not lost.
            watcher.Received += HandleAdvertisementReceived;
            watcher.Stopped += HandleAdvWatcherStopped;
            watcher.Start();
            _advWatcher = watcher;
            _extendedActive = wantScanResponse;
            // Restarts the 25 s silence window for the new watcher.
            _lastCycleAt = DateTimeOffset.UtcNow;
            _log?.Invoke($"AdvWatcher started (mode={_scanModeIndex}, scan={watcher.ScanningMode}, ext={watcher.AllowExtendedAdvertisements}).");
        }
        catch (Exception ex)
        {
            // _advWatcher is already null here, so the next call retries. Moving off mode 0 below
            // keeps that retry from asking for extended advertisements again.
            _extendedActive = false;
            _lastDiagnosticError = "AdvStart:" + ex.Message;
            _log?.Invoke("AdvWatcher start error: " + ex.Message);
            if (_supportsExtended && _scanModeIndex == 0) _scanModeIndex = 1;   // extended rejected ⇒ plain active
        }
    }

    /// <summary>
    /// Stops all watchers (advertisement + both AEP) and clears the tracked devices.
    /// </summary>
    public void StopWatchers()
    {
        // All teardown happens under _sync, so it cannot interleave with an Ensure method swapping
        // watcher fields.
        lock (_sync)
        {
            StopAdvWatcherUnsafe();
            StopDeviceWatcherUnsafe(ref _bleAepWatcher, isClassic: false);
            StopDeviceWatcherUnsafe(ref _classicAepWatcher, isClassic: true);
            // After clearing, ConnectedAepCount is 0 and EmitLiveAepSnapshot emits nothing until
            // endpoint events fill the dictionary again.
            _aepDevices.Clear();
        }
    }

    /// <summary>
    /// Alias for StopWatchers.
    /// </summary>
    public void StopWatcher() => StopWatchers();

    // -----------------------------------------------------------------------
    // Advertisement watcher helpers
    // -----------------------------------------------------------------------

    private void StopAdvWatcherUnsafe()
    {
        // Repeated calls do nothing once the field is null.
        if (_advWatcher is null) return;
        try
        {
            // Unhooking before Stop keeps the Stopped event caused by this Stop from reaching
            // HandleAdvWatcherStopped, so a planned stop neither marks status "disabled" nor
            // overwrites the last error.
            _advWatcher.Received -= HandleAdvertisementReceived;
            _advWatcher.Stopped  -= HandleAdvWatcherStopped;
            var status = _advWatcher.Status;
            // Stop is called only for Created or Started; a watcher in any other status is just
            // dropped.
            if (status == BluetoothLEAdvertisementWatcherStatus.Created ||
                status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                _advWatcher.Stop();
            }
        }
        catch { /* ignore */ }
        finally
        {
            // Cleared even when unhooking or Stop throws, so the next Ensure call always builds a
            // new watcher.
            _advWatcher = null;
            _extendedActive = false;
        }
    }

    // -----------------------------------------------------------------------
    // AEP watcher helpers + event handlers
    // -----------------------------------------------------------------------

    private void StopDeviceWatcherUnsafe(ref DeviceWatcher? watcher, bool isClassic)
    {
        // A null field means nothing is running.
        if (watcher is null) return;
        try
        {
            // isClassic must match how the watcher was wired, so that the handlers removed are the
            // ones that were added.
            if (isClassic)
            {
                watcher.Added   -= HandleClassicAepAdded;
                watcher.Updated -= HandleClassicAepUpdated;
            }
            else
            {
                watcher.Added   -= HandleBleAepAdded;
                watcher.Updated -= HandleBleAepUpdated;
            }
            watcher.Removed -= HandleAepRemoved;

            // Stop is called only while the watcher is running; a Stopped or Aborted watcher is
            // simply released.
            var status = watcher.Status;
            if (status == DeviceWatcherStatus.Started ||
                status == DeviceWatcherStatus.EnumerationCompleted)
            {
                watcher.Stop();
            }
        }
        catch { /* ignore */ }
        finally
        {
            // watcher is passed by ref, so this nulls the caller's field itself.
            watcher = null;
        }
    }

    /// <summary>
    /// Reached only for a watcher that is still subscribed, meaning it stopped without
    /// StopAdvWatcherUnsafe. _advWatcher keeps that non-Started watcher, so the next
    /// EnsureStartedAsync replaces it. Errors other than the two below leave status unchanged.
    /// </summary>
    private void HandleAdvWatcherStopped(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementWatcherStoppedEventArgs args)
    {
        _lastDiagnosticError = $"AdvStopped:{args.Error}";
        _log?.Invoke($"AdvWatcher stopped: {args.Error}");

        var err = args.Error;
        if (err == BluetoothError.RadioNotAvailable ||
            err == BluetoothError.DisabledByUser)
        {
            _status = "disabled";
        }
    }

    /// <summary>
    /// Added passes the device name; the Updated handlers pass null, which keeps the name already
    /// stored.
    /// </summary>
    private void HandleBleAepAdded(DeviceWatcher sender, DeviceInformation info)
    {
        try { ProcessAepEvent(info.Id, info.Name, info.Properties, isClassic: false); }
        catch (Exception ex) { RecordAepError("AepAdd", ex); }
    }

    private void HandleBleAepUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        try { ProcessAepEvent(update.Id, name: null, update.Properties, isClassic: false); }
        catch (Exception ex) { RecordAepError("AepUpd", ex); }
    }

    private void HandleClassicAepAdded(DeviceWatcher sender, DeviceInformation info)
    {
        try { ProcessAepEvent(info.Id, info.Name, info.Properties, isClassic: true); }
        catch (Exception ex) { RecordAepError("BrAdd", ex); }
    }

    private void HandleClassicAepUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        try { ProcessAepEvent(update.Id, name: null, update.Properties, isClassic: true); }
        catch (Exception ex) { RecordAepError("BrUpd", ex); }
    }

    /// <summary>
    /// A later Added for the same id starts again from an empty record, losing the address and
    /// flags.
    /// </summary>
    private void HandleAepRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
    {
        _aepDevices.TryRemove(update.Id, out _);
    }

    /// <summary>
    /// Shares the error counter with the advertisement handler; only the tag in the message says
    /// which watcher failed.
    /// </summary>
    private void RecordAepError(string tag, Exception ex)
    {
        Interlocked.Increment(ref _advHandlerErrors);
        _lastDiagnosticError = tag + ":" + ex.Message;
    }

    /// <summary>
    /// Caller must <b>not</b> hold <see cref="_sync"/>. Updates per-device AEP state and,
    /// when the device has a known BD_ADDR and connection intent criteria are met,
    /// synthesises a <see cref="BlePacket"/> onto the AdvRx pipeline.
    /// </summary>
    private void ProcessAepEvent(
        string deviceId,
        string? name,
        IReadOnlyDictionary<string, object> props,
        bool isClassic)
    {
        if (isClassic) Interlocked.Increment(ref _classicEventsReceived);
        else Interlocked.Increment(ref _aepEventsReceived);

        // IsClassic and the starting address type are set only when the entry is created, so the
        // first watcher to report an id decides them.
        var d = _aepDevices.GetOrAdd(deviceId, id => new TrackedAepDevice
        {
            DeviceId = id,
            IsClassic = isClassic,
            AddressType = isClassic ? "public" : "unknown",
        });

        // The lock serialises concurrent events for the same device and keeps EmitLiveAepSnapshot
        // from reading a half-updated record.
        lock (d)
        {
            d.LastUpdatedAt = DateTimeOffset.UtcNow;

            // Blank names are ignored, and other names are stored trimmed.
            if (!string.IsNullOrWhiteSpace(name)) d.Name = name!.Trim();

            // BD_ADDR from the property string, else from the tail of the device id.
            if (props.TryGetValue("System.Devices.Aep.DeviceAddress", out var addrObj)
                && addrObj is string addrStr
                && TryParseBluetoothAddress(addrStr, out var bda))
            {
                // A parsed property address always replaces the stored one, even one taken earlier
                // from the id.
                d.BluetoothAddress = bda;
            }
            else if (d.BluetoothAddress == 0 && !string.IsNullOrEmpty(deviceId))
            {
                // Id fallback example: an id ending in "-12:34:56:78:9a:bc" yields the 17
                // characters after the last '-', which parse to 0x123456789ABC. It is tried only
                // while no address is known.
                int idx = deviceId.LastIndexOf('-');
                if (idx >= 0 && idx + 1 + 17 <= deviceId.Length)
                {
                    if (TryParseBluetoothAddress(deviceId.Substring(idx + 1, 17), out var parsed))
                        d.BluetoothAddress = parsed;
                }
            }

            // Range example: -70 sets Rssi to -70 and HasSignal true. -127 or lower sets HasSignal
            // false and keeps the old Rssi. 25 changes nothing.
            if (props.TryGetValue("System.Devices.Aep.SignalStrength", out var rssiObj) && rssiObj is not null)
            {
                try
                {
                    // Convert accepts boxed numeric types; anything that cannot be converted
                    // throws and is ignored, leaving the previous signal state.
                    int rssiInt = Convert.ToInt32(rssiObj, CultureInfo.InvariantCulture);
                    if (rssiInt is > -127 and <= 20)
                    {
                        d.Rssi = (short)rssiInt;
                        d.HasSignal = true;
                    }
                    else if (rssiInt <= -127)
                    {
                        d.HasSignal = false;
                    }
                }
                catch { /* bad value type */ }
            }

            // Each flag changes only when its key is present with a bool value, so an Updated bag
            // that omits a key keeps the earlier value.
            if (props.TryGetValue("System.Devices.Aep.IsPresent", out var presentObj) && presentObj is bool present)
                d.IsPresent = present;

            if (props.TryGetValue("System.Devices.Aep.IsConnected", out var connObj) && connObj is bool connected)
                d.IsConnected = connected;

            if (props.TryGetValue("System.Devices.Aep.IsPaired", out var pairObj) && pairObj is bool paired)
                d.IsPaired = paired;

            if (props.TryGetValue("System.Devices.Aep.Bluetooth.Le.IsConnectable", out var connectableObj) && connectableObj is bool connectable)
                d.IsConnectable = connectable;

            if (props.TryGetValue("System.Devices.Aep.Bluetooth.Le.Appearance", out var appearanceObj) && appearanceObj is not null)
            {
                // A value outside the ushort range, or of the wrong type, throws and is ignored,
                // keeping the previous appearance.
                try { d.Appearance = Convert.ToUInt16(appearanceObj, CultureInfo.InvariantCulture); }
                catch { /* bad type */ }
            }

            // Classic entries keep "public" from creation. For BLE, example values: 0 gives
            // "public", 1 gives "random", 2 gives "unknown".
            if (!isClassic && props.TryGetValue("System.Devices.Aep.Bluetooth.Le.AddressType", out var addrTypeObj) && addrTypeObj is not null)
            {
                try
                {
                    int addrType = Convert.ToInt32(addrTypeObj, CultureInfo.InvariantCulture);
                    d.AddressType = addrType switch
                    {
                        0 => "public",
                        1 => "random",
                        _ => "unknown",
                    };
                }
                catch { /* bad type */ }
            }

            // Devices without an address keep being tracked but never emit.
            if (d.BluetoothAddress == 0) return;

            // Classic devices emit when connected, when they have a signal, or when unpaired and
            // present. BLE devices emit when connected or when paired with a signal. Signal or
            // presence alone is enough only while no advertisement has ever been counted.
            bool shouldEmit = isClassic
                ? (d.IsConnected || d.HasSignal || (!d.IsPaired && d.IsPresent))
                : (d.IsConnected
                    || (d.IsPaired && d.HasSignal)
                    || (AdvPacketsReceived == 0 && (d.HasSignal || d.IsPresent)));

            // Emits inside lock (d), so _onPacket runs while this device's lock is held.
            if (shouldEmit) EmitTrackedAepDevice(d);
        }
    }

    /// <summary>Builds synthetic BlePacket; caller must hold <see cref="TrackedAepDevice"/> lock.</summary>
    private void EmitTrackedAepDevice(TrackedAepDevice state)
    {
        // Rebuilds advertisement-style sections using the standard AD types 0x09 (complete local
        // name) and 0x19 (appearance).
        var sections = new List<BleDataSection>();
        if (!string.IsNullOrWhiteSpace(state.Name))
            sections.Add(new BleDataSection(9, Encoding.UTF8.GetBytes(state.Name!)));
        if (state.Appearance is { } ap)
        {
            // Little-endian, as AD fields are: appearance 0x1234 becomes bytes [0x34, 0x12].
            byte lo = (byte)(ap & 0xFF);
            byte hi = (byte)((ap >> 8) & 0xFF);
            sections.Add(new BleDataSection(0x19, [lo, hi]));
        }

        // Example: a paired BLE device with AddressType "public" is reported as "public_identity";
        // an unpaired or "random" one keeps its own type, and a classic one is always "public".
        string addrType = state.IsClassic
            ? "public"
            : (state.IsPaired && state.AddressType == "public" ? "public_identity" : state.AddressType);

        // Fixed fields describe a legacy, scannable, non-scan-response packet. Without a signal,
        // Rssi falls back to -60, and classic devices always count as connectable.
        _onPacket(new BlePacket
        {
            BluetoothAddress = state.BluetoothAddress,
            AddressType = addrType,
            ReceivedAt = DateTimeOffset.UtcNow,
            Rssi = state.HasSignal ? state.Rssi : (short)-60,
            AdvertisingType = 0,
            IsConnectable = state.IsConnectable || state.IsClassic,
            IsScannable = true,
            IsLegacy = true,
            IsScanResponse = false,
            AdvertisingSid = -1,
            PrimaryPhy = 1,
            SecondaryPhy = 0,
            PeriodicInterval = 0,
            TransmitPowerLevelDbm = null,
            LocalName = state.Name,
            DataSections = sections,
        });
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private static bool TryParseBluetoothAddress(string value, out ulong address)
    {
        // Leaves 0 on failure, the same value the tracker treats as an unknown address.
        address = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Example: "AA:BB:CC:DD:EE:FF" or "AABBCCDDEEFF" leaves 12 hex digits and parses to
        // 0xAABBCCDDEEFF. Any other length returns false.
        string hex = value.Replace(":", "").Replace("-", "").Trim();
        return hex.Length == 12 &&
               ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address);
    }

    /// <summary>Mutable per-endpoint AEP state.</summary>
    private sealed class TrackedAepDevice
    {
        /// <summary>
        /// Set once when the entry is created in ProcessAepEvent.
        /// </summary>
        public string DeviceId { get; init; } = "";
        public bool IsClassic { get; init; }
        /// <summary>
        /// 0 means the address is still unknown; no packet is emitted while it is 0.
        /// </summary>
        public ulong BluetoothAddress { get; set; }
        public string? Name { get; set; }
        public string AddressType { get; set; } = "unknown";
        /// <summary>
        /// Only assigned together with HasSignal = true, and emission substitutes -60 otherwise, so
        /// this -65 default never reaches a packet.
        /// </summary>
        public short Rssi { get; set; } = -65;
        public bool HasSignal { get; set; }
        public bool IsPresent { get; set; }
        public bool IsConnected { get; set; }
        public bool IsPaired { get; set; }
        public bool IsConnectable { get; set; }
        public ushort? Appearance { get; set; }
        public DateTimeOffset LastUpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    private void HandleAdvertisementReceived(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        try
        {
            // Readings at or below -127 are dropped before counting, so they neither raise
            // AdvPacketsReceived nor reach _onPacket.
            if (args.RawSignalStrengthInDBm <= -127) return;
            Interlocked.Increment(ref _advPacketsReceived);

            // Copies each WinRT buffer into a new byte array through DataReader; empty sections
            // get a zero-length array without creating a reader.
            var sections = new List<BleDataSection>(args.Advertisement.DataSections.Count);
            foreach (var section in args.Advertisement.DataSections)
            {
                var buffer = section.Data;
                var bytes = new byte[buffer.Length];
                if (buffer.Length > 0)
                {
                    using var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer);
                    reader.ReadBytes(bytes);
                }
                sections.Add(new BleDataSection(section.DataType, bytes));
            }

            // Flag example: ConnectableUndirected is connectable and scannable,
            // ScannableUndirected is only scannable, and Extended is the only type marked
            // non-legacy.
            var advertisementType = args.AdvertisementType;
            bool isScanResponse = advertisementType == BluetoothLEAdvertisementType.ScanResponse;
            bool isConnectable = advertisementType == BluetoothLEAdvertisementType.ConnectableUndirected
                              || advertisementType == BluetoothLEAdvertisementType.ConnectableDirected;
            bool isScannable = advertisementType == BluetoothLEAdvertisementType.ConnectableUndirected
                            || advertisementType == BluetoothLEAdvertisementType.ScannableUndirected;
            bool isLegacy = advertisementType != BluetoothLEAdvertisementType.Extended;

            string addrType = args.BluetoothAddressType switch
            {
                BluetoothAddressType.Public => "public",
                BluetoothAddressType.Random => "random",
                _ => "unknown",
            };

            // Clamped into the sbyte range; if reading the property throws, the value stays null.
            sbyte? txPower = null;
            try
            {
                if (args.TransmitPowerLevelInDBm is { } txD)
                    txPower = (sbyte)Math.Clamp((int)txD, -127, 127);
            }
            catch { /* not all stacks expose this; ignore */ }

            var packet = new BlePacket
            {
                BluetoothAddress = args.BluetoothAddress,
                AddressType = addrType,
                ReceivedAt = args.Timestamp.ToUniversalTime(),
                Rssi = args.RawSignalStrengthInDBm,
                AdvertisingType = (byte)advertisementType,
                IsConnectable = isConnectable,
                IsScannable = isScannable,
                IsLegacy = isLegacy,
                IsScanResponse = isScanResponse,
                // SID, PHY and periodic interval are not read; fixed defaults.
                AdvertisingSid = -1,
                PrimaryPhy = 1,
                SecondaryPhy = 0,
                PeriodicInterval = 0,
                TransmitPowerLevelDbm = txPower,
                LocalName = string.IsNullOrEmpty(args.Advertisement.LocalName)
                    ? null
                    : args.Advertisement.LocalName,
                DataSections = sections,
            };
            // Runs on the watcher's event thread; an exception from the callback is caught below
            // and counted as a handler error.
            _onPacket(packet);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _advHandlerErrors);
            _lastDiagnosticError = "AdvRx:" + ex.GetType().Name + ":" + ex.Message;
            _log?.Invoke("BLE packet handler error: " + _lastDiagnosticError);
        }
    }

    /// <summary>
    /// Only stops the watchers and clears state.
    /// </summary>
    public void Dispose() => StopWatchers();
}
