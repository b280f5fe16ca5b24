// Stand-in for the Windows Runtime radio API (Windows.Devices.Radios): the Bluetooth radio whose
// state the stand-in radio file (BLE_STANDIN_FILE) gives.
namespace Windows.Devices.Radios;

/// <summary>Radio states, with the values Windows uses.</summary>
public enum RadioState
{
    On = 1,
    Off = 2,
    Disabled = 3,
}

/// <summary>The adapter's radio, in the state the radio file gave when the adapter was read.</summary>
public sealed class Radio
{
    internal Radio(RadioState state) => State = state;

    public RadioState State { get; }
}
