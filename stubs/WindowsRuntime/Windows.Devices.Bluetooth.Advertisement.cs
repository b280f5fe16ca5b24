// Stand-in for the Windows Runtime Bluetooth LE advertisement API
// (Windows.Devices.Bluetooth.Advertisement): a started watcher hears the advertisements of the radio
// file named by BLE_STANDIN_FILE, re-reading the file once a second.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement;

/// <summary>Advertisement PDU types, with the values Windows uses.</summary>
public enum BluetoothLEAdvertisementType
{
    ConnectableUndirected = 0,
    ConnectableDirected = 1,
    ScannableUndirected = 2,
    NonConnectableUndirected = 3,
    ScanResponse = 4,
    Extended = 5,
}

/// <summary>Watcher states, with the values Windows uses.</summary>
public enum BluetoothLEAdvertisementWatcherStatus
{
    Created = 0,
    Started = 1,
    Stopping = 2,
    Stopped = 3,
    Aborted = 4,
}

/// <summary>Scanning modes, with the values Windows uses.</summary>
public enum BluetoothLEScanningMode
{
    Passive = 0,
    Active = 1,
}

/// <summary>One advertising data structure: its AD type and its data.</summary>
public sealed class BluetoothLEAdvertisementDataSection
{
    internal BluetoothLEAdvertisementDataSection(byte dataType, byte[] data)
    {
        DataType = dataType;
        Data = new ByteArrayBuffer(data);
    }

    public byte DataType { get; }

    public IBuffer Data { get; }
}

/// <summary>The payload of an advertisement.</summary>
public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string? localName, IList<BluetoothLEAdvertisementDataSection> dataSections)
    {
        LocalName = localName ?? "";
        DataSections = dataSections;
    }

    /// <summary>Empty when the advertisement carries no name.</summary>
    public string LocalName { get; }

    public IList<BluetoothLEAdvertisementDataSection> DataSections { get; }
}

/// <summary>One advertisement heard, stamped with the time it was heard.</summary>
public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(RadioFileAdvertisement heard, DateTimeOffset timestamp)
    {
        var sections = new List<BluetoothLEAdvertisementDataSection>(heard.Sections.Count);
        foreach (var section in heard.Sections)
            sections.Add(new BluetoothLEAdvertisementDataSection(section.Type, RadioFile.ParseHex(section.Data)));
        Advertisement = new BluetoothLEAdvertisement(heard.Name, sections);
        BluetoothAddress = RadioFile.ParseAddress(heard.Address);
        BluetoothAddressType = heard.AddressType;
        RawSignalStrengthInDBm = heard.Rssi;
        AdvertisementType = heard.Type;
        TransmitPowerLevelInDBm = heard.TxPower;
        Timestamp = timestamp;
    }

    public ulong BluetoothAddress { get; }

    public BluetoothAddressType BluetoothAddressType { get; }

    public short RawSignalStrengthInDBm { get; }

    public BluetoothLEAdvertisementType AdvertisementType { get; }

    /// <summary>Null when the advertisement carries no TX power level.</summary>
    public short? TransmitPowerLevelInDBm { get; }

    public DateTimeOffset Timestamp { get; }

    public BluetoothLEAdvertisement Advertisement { get; }
}

/// <summary>Why a watcher stopped: Success for a call to Stop, otherwise the radio's error.</summary>
public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
    internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error) => Error = error;

    public BluetoothError Error { get; }
}

/// <summary>
/// Once started, each second re-reads the radio file and raises <see cref="Received"/> for every
/// advertisement in it, stamped with the current time. Scan responses are heard only in active
/// mode, extended advertisements only when allowed. <see cref="Stop"/> ends the replay and raises
/// <see cref="Stopped"/> with Success; a radio that is gone (RadioNotAvailable), switched off
/// (DisabledByUser) or a file that cannot be read (OtherError) aborts it and raises
/// <see cref="Stopped"/> with that error.
/// </summary>
public sealed class BluetoothLEAdvertisementWatcher
{
    private CancellationTokenSource? _stop;

    public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

    public BluetoothLEScanningMode ScanningMode { get; set; } = BluetoothLEScanningMode.Passive;

    public bool AllowExtendedAdvertisements { get; set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        _stop = new CancellationTokenSource();
        Status = BluetoothLEAdvertisementWatcherStatus.Started;
        var token = _stop.Token;
        _ = Task.Run(() => ReplayAsync(token));
    }

    public void Stop()
    {
        Status = BluetoothLEAdvertisementWatcherStatus.Stopping;
        _stop?.Cancel();
    }

    private async Task ReplayAsync(CancellationToken token)
    {
        var error = BluetoothError.Success;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var radio = RadioFile.Read();
                if (radio?.Adapter is null) { error = BluetoothError.RadioNotAvailable; break; }
                if (radio.Adapter.Radio != RadioState.On) { error = BluetoothError.DisabledByUser; break; }

                var now = DateTimeOffset.Now;
                foreach (var heard in radio.Advertisements)
                {
                    if (token.IsCancellationRequested) break;
                    if (heard.Type == BluetoothLEAdvertisementType.ScanResponse && ScanningMode != BluetoothLEScanningMode.Active) continue;
                    if (heard.Type == BluetoothLEAdvertisementType.Extended && !AllowExtendedAdvertisements) continue;
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(heard, now));
                }
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            error = BluetoothError.OtherError;
        }

        Status = error == BluetoothError.Success
            ? BluetoothLEAdvertisementWatcherStatus.Stopped
            : BluetoothLEAdvertisementWatcherStatus.Aborted;
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(error));
    }
}
