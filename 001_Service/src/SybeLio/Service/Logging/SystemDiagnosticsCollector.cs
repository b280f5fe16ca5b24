using System.Diagnostics;
using System.Runtime.InteropServices;
using SybeLio.Core.Configuration;
using SybeLio.Core.Models;
using SybeLio.Core.Network;
using SybeLio.Service.Ble;

namespace SybeLio.Service.Logging;

/// <summary>
/// Builds the full diagnostic bundle uploaded at start-up, hourly and on an admin's request.
/// Each part is collected on its own: a part that throws is reported as its error message and the
/// rest of the bundle is kept. No secret from the configuration is ever included.
/// </summary>
public static class SystemDiagnosticsCollector
{
    /// <summary>
    /// The tray counts as connected when it relayed anything within this window, the same 45
    /// seconds the worker uses for status.
    /// </summary>
    private static readonly TimeSpan TrayFreshWindow = TimeSpan.FromSeconds(45);

    /// <summary>
    /// The worker's state at the moment of collection, captured once so one bundle is consistent.
    /// </summary>
    public sealed record RuntimeContext(
        string Trigger,
        string BootId,
        string AppVersion,
        DateTimeOffset StartedAt,
        AgentConfig Config,
        WinRtBleScanner Scanner,
        string EffectiveBluetoothStatus,
        string? EffectiveAdapterAddress,
        string? RelayDiagnostics,
        long RelayPacketsTotal,
        DateTimeOffset LastRelayAt,
        LoggedInUserDto LastUser,
        int QueuedBatchCount,
        int CurrentWindowDeviceCount,
        int LastWindowDeviceCount,
        DateTimeOffset? LastPollAt,
        DateTimeOffset? LastUploadAt,
        string? LastError,
        RemoteLogBuffer LogBuffer,
        SybeLioApiClient ApiClient);

    /// <summary>
    /// Collects the bundle off the caller's thread. The result is a dictionary of named parts,
    /// written to JSON by its runtime type.
    /// </summary>
    public static Task<Dictionary<string, object?>> CollectAsync(RuntimeContext ctx, CancellationToken ct) =>
        Task.Run(() => Collect(ctx), ct);

    private static Dictionary<string, object?> Collect(RuntimeContext ctx)
    {
        var now = DateTimeOffset.UtcNow;
        var bundle = new Dictionary<string, object?>
        {
            ["trigger"] = ctx.Trigger,
            ["bootId"] = ctx.BootId,
            ["appVersion"] = ctx.AppVersion,
            ["startedAt"] = ctx.StartedAt.UtcDateTime.ToString("O"),
            ["uptimeSeconds"] = (long)(now - ctx.StartedAt).TotalSeconds,
        };

        Part(bundle, "host", () => new
        {
            machineName = Environment.MachineName,
            osDescription = RuntimeInformation.OSDescription,
            osVersion = Environment.OSVersion.VersionString,
            is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            is64BitProcess = Environment.Is64BitProcess,
            processorCount = Environment.ProcessorCount,
            runtime = RuntimeInformation.FrameworkDescription,
            totalMemoryMb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0, 1),
            // The log file sits in the data directory, so its drive is the data directory's.
            dataDirectoryFreeDiskMb = Math.Round(
                new DriveInfo(Path.GetDirectoryName(Path.GetFullPath(ctx.LogBuffer.LogFilePath))!).AvailableFreeSpace / 1048576.0, 1),
        });

        Part(bundle, "process", () =>
        {
            using var process = Process.GetCurrentProcess();
            return new
            {
                processId = process.Id,
                workingSetMb = Math.Round(process.WorkingSet64 / 1048576.0, 1),
                threadCount = process.Threads.Count,
            };
        });

        // Only plain settings: the protected enrollment key, host token and fingerprint key stay out.
        Part(bundle, "configuration", () => new
        {
            serverUrl = ctx.Config.ServerUrl,
            schoolId = ctx.Config.SchoolId,
            roomOrZone = ctx.Config.RoomOrZone,
            pollIntervalSeconds = ctx.Config.PollIntervalSeconds,
            includePlaintextDeviceNames = ctx.Config.IncludePlaintextDeviceNames,
            hostId = ctx.Config.HostId,
        });

        Part(bundle, "bluetooth", () => new
        {
            effectiveStatus = ctx.EffectiveBluetoothStatus,
            adapterAddress = ctx.EffectiveAdapterAddress,
            capabilities = ctx.Scanner.CapabilitiesSummary,
            scannerStatus = ctx.Scanner.Status,
            advPacketsReceived = ctx.Scanner.AdvPacketsReceived,
            aepEventsReceived = ctx.Scanner.AepEventsReceived,
            classicEventsReceived = ctx.Scanner.ClassicEventsReceived,
            connectedAepCount = ctx.Scanner.ConnectedAepCount,
            diagnosticSummary = ctx.Scanner.DiagnosticSummary,
        });

        Part(bundle, "trayRelay", () => new
        {
            diagnostics = ctx.RelayDiagnostics,
            packetsTotal = ctx.RelayPacketsTotal,
            // MinValue means the tray never relayed anything in this process.
            lastRelayAt = ctx.LastRelayAt == DateTimeOffset.MinValue ? null : ctx.LastRelayAt.UtcDateTime.ToString("O"),
            fresh = now - ctx.LastRelayAt < TrayFreshWindow,
        });

        bundle["loggedInUser"] = ctx.LastUser;

        Part(bundle, "counts", () => new
        {
            queuedBatches = ctx.QueuedBatchCount,
            currentWindowDeviceCount = ctx.CurrentWindowDeviceCount,
            lastWindowDeviceCount = ctx.LastWindowDeviceCount,
        });

        Part(bundle, "activity", () => new
        {
            lastPollAt = ctx.LastPollAt?.UtcDateTime.ToString("O"),
            lastUploadAt = ctx.LastUploadAt?.UtcDateTime.ToString("O"),
            lastError = ctx.LastError,
        });

        Part(bundle, "recentLogLines", () => ctx.LogBuffer.ReadRecentFileLines());

        return bundle;
    }

    /// <summary>
    /// Stores one part of the bundle, or its error when collecting it throws.
    /// </summary>
    private static void Part(Dictionary<string, object?> bundle, string name, Func<object?> collect)
    {
        try
        {
            bundle[name] = collect();
        }
        catch (Exception ex)
        {
            bundle[name] = new { error = $"{ex.GetType().Name}: {ex.Message}" };
        }
    }
}
