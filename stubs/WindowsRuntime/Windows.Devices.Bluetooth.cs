// Stand-in for the Windows Runtime Bluetooth adapter API (Windows.Devices.Bluetooth): the default
// adapter is the one the radio file named by BLE_STANDIN_FILE describes; without the variable or the
// file there is no adapter.
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

/// <summary>Bluetooth address types, with the values Windows uses.</summary>
public enum BluetoothAddressType
{
    Public = 0,
    Random = 1,
    Unspecified = 2,
}

/// <summary>Bluetooth errors, with the values Windows uses.</summary>
public enum BluetoothError
{
    Success = 0,
    RadioNotAvailable = 1,
    OtherError = 4,
    DisabledByUser = 7,
}

/// <summary>The machine's Bluetooth adapter as the radio file gave it when it was read.</summary>
public sealed class BluetoothAdapter
{
    private readonly RadioFileAdapter _adapter;

    private BluetoothAdapter(RadioFileAdapter adapter) => _adapter = adapter;

    /// <summary>
    /// Reads the radio file; the result is null when there is no variable, no file, or no adapter
    /// in it.
    /// </summary>
    public static IAsyncOperation<BluetoothAdapter?> GetDefaultAsync() =>
        new AsyncOperation<BluetoothAdapter?>(() =>
            RadioFile.Read()?.Adapter is { } adapter ? new BluetoothAdapter(adapter) : null);

    public ulong BluetoothAddress => RadioFile.ParseAddress(_adapter.Address);

    public bool IsLowEnergySupported => _adapter.LowEnergy;

    /// <summary>An adapter with Bluetooth LE scans as a central.</summary>
    public bool IsCentralRoleSupported => _adapter.LowEnergy;

    public bool IsExtendedAdvertisingSupported => _adapter.ExtendedAdvertising;

    public IAsyncOperation<Radio> GetRadioAsync() =>
        new AsyncOperation<Radio>(() => new Radio(_adapter.Radio));
}
