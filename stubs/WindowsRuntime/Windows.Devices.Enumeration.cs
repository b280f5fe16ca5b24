// Stand-in for the Windows Runtime device enumeration API (Windows.Devices.Enumeration) as used for
// Bluetooth association endpoints: a started watcher reports the endpoints of the radio file named by
// BLE_STANDIN_FILE whose protocol its selector asks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

/// <summary>Kinds of device information, with the values Windows uses.</summary>
public enum DeviceInformationKind
{
    AssociationEndpoint = 5,
}

/// <summary>Device watcher states, with the values Windows uses.</summary>
public enum DeviceWatcherStatus
{
    Created = 0,
    Started = 1,
    EnumerationCompleted = 2,
    Stopping = 3,
    Stopped = 4,
    Aborted = 5,
}

/// <summary>An endpoint with the requested properties it has.</summary>
public sealed class DeviceInformation
{
    /// <summary>Association endpoint protocol ids (System.Devices.Aep.ProtocolId) by file protocol.</summary>
    private static readonly Dictionary<string, string> ProtocolIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ble"] = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}",
        ["classic"] = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}",
    };

    private DeviceInformation(string id, string name, IReadOnlyDictionary<string, object> properties)
    {
        Id = id;
        Name = name;
        Properties = properties;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>
    /// Values as Windows types them: strings, booleans, and integers (other numbers as doubles).
    /// </summary>
    public IReadOnlyDictionary<string, object> Properties { get; }

    /// <summary>
    /// A watcher for the association endpoints whose protocol id appears in
    /// <paramref name="aqsFilter"/>, reporting only <paramref name="additionalProperties"/>.
    /// </summary>
    public static DeviceWatcher CreateWatcher(
        string aqsFilter,
        IEnumerable<string> additionalProperties,
        DeviceInformationKind kind) =>
        new(aqsFilter, additionalProperties.ToList());

    /// <summary>The endpoint when the selector asks for its protocol, else null.</summary>
    internal static DeviceInformation? FromEndpoint(RadioFileEndpoint endpoint, string aqsFilter, List<string> requested)
    {
        if (!ProtocolIds.TryGetValue(endpoint.Protocol, out var protocolId) ||
            aqsFilter.IndexOf(protocolId, StringComparison.OrdinalIgnoreCase) < 0)
            return null;

        var properties = new Dictionary<string, object>();
        foreach (var pair in endpoint.Properties)
        {
            if (!requested.Contains(pair.Key)) continue;
            object? value = pair.Value.ValueKind switch
            {
                JsonValueKind.String => pair.Value.GetString(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => pair.Value.TryGetInt32(out var i) ? i : pair.Value.GetDouble(),
                _ => null,
            };
            if (value is not null) properties[pair.Key] = value;
        }
        return new DeviceInformation(endpoint.Id, endpoint.Name ?? "", properties);
    }
}

/// <summary>A change to an endpoint's properties, or its removal.</summary>
public sealed class DeviceInformationUpdate
{
    internal DeviceInformationUpdate(string id, IReadOnlyDictionary<string, object> properties)
    {
        Id = id;
        Properties = properties;
    }

    public string Id { get; }

    public IReadOnlyDictionary<string, object> Properties { get; }
}

/// <summary>
/// Once started, reads the radio file, raises <see cref="Added"/> for each matching endpoint and
/// then reports EnumerationCompleted. <see cref="Stop"/> ends it and raises <see cref="Stopped"/>;
/// a file that cannot be read aborts it.
/// </summary>
public sealed class DeviceWatcher
{
    private readonly string _aqsFilter;
    private readonly List<string> _requested;
    private CancellationTokenSource? _stop;
    private Task _run = Task.CompletedTask;

    internal DeviceWatcher(string aqsFilter, List<string> requested)
    {
        _aqsFilter = aqsFilter;
        _requested = requested;
    }

    public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;

    /// <summary>Never raised: the endpoints are read once per start.</summary>
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated { add { } remove { } }

    /// <summary>Never raised: the endpoints are read once per start.</summary>
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed { add { } remove { } }

    public event TypedEventHandler<DeviceWatcher, object?>? Stopped;

    public void Start()
    {
        _stop = new CancellationTokenSource();
        Status = DeviceWatcherStatus.Started;
        var token = _stop.Token;
        _run = Task.Run(() => Enumerate(token));
    }

    public void Stop()
    {
        Status = DeviceWatcherStatus.Stopping;
        _stop?.Cancel();
        _run.ContinueWith(_ =>
        {
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }, TaskScheduler.Default);
    }

    private void Enumerate(CancellationToken token)
    {
        try
        {
            foreach (var endpoint in RadioFile.Read()?.Endpoints ?? [])
            {
                if (token.IsCancellationRequested) return;
                if (DeviceInformation.FromEndpoint(endpoint, _aqsFilter, _requested) is { } info)
                    Added?.Invoke(this, info);
            }
            if (!token.IsCancellationRequested) Status = DeviceWatcherStatus.EnumerationCompleted;
        }
        catch (Exception) when (!token.IsCancellationRequested)
        {
            Status = DeviceWatcherStatus.Aborted;
            Stopped?.Invoke(this, null);
        }
    }
}
