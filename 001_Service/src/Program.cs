/*
 * Entry point with two modes, chosen by the first argument. With `--configure`, it merges the
 * supplied command-line values into the stored configuration, saves it and exits with 0 or 1
 * without starting any host. Otherwise it builds a Windows-service host that wires logging, the
 * config store, the local queue, the API client and one BLE polling worker. That same worker is
 * shared with the status pipe server, which drives it through bound method delegates.
 */
using SybeLio.Core.Ble;
using SybeLio.Core.Configuration;
using SybeLio.Core.Models;
using SybeLio.Core.Network;
using SybeLio.Core.Storage;
using SybeLio.Service.Identity;
using SybeLio.Service.Ipc;
using SybeLio.Service.Logging;
using SybeLio.Service.Security;
using SybeLio.Service.Updates;
using System.Security.AccessControl;
using SybeLio.Service.Workers;

internal sealed class Program
{
    private static async Task<int> Main(string[] args)
    {
        var dataDirectory = ConfigStore.DefaultDataDirectory;
        // Created before either mode runs, because both the configure path and the log and queue
        // files below expect the directory to exist.
        Directory.CreateDirectory(dataDirectory);

        // Only the first argument is checked; `--configure` anywhere else is ignored and the
        // service starts normally.
        if (args.Length > 0 && string.Equals(args[0], "--configure", StringComparison.OrdinalIgnoreCase))
        {
            return ConfigureFromArguments(args, dataDirectory);
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "SybeLioBleScanner";
        });

        // Created outside the container so the same instance serves as the logging provider and,
        // through the registration below, as an injectable singleton.
        var remoteLogBuffer = new RemoteLogBuffer(Path.Combine(dataDirectory, "agent.log"));
        builder.Logging.AddConsole();
        builder.Logging.AddProvider(remoteLogBuffer);
        if (OperatingSystem.IsWindows())
        {
            try
            {
                builder.Logging.AddEventLog();
            }
            catch
            {
                // Diagnostics must never stop BLE matching if the Event Log source is unavailable.
            }
        }
        builder.Services.AddSingleton(remoteLogBuffer);
        builder.Services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        // The factory resolves the registered protector, so stored secrets are protected by the
        // one `ISecretProtector` singleton.
        builder.Services.AddSingleton(sp =>
            new ConfigStore(
                ConfigStore.DefaultConfigPath,
                sp.GetRequiredService<ISecretProtector>()));
        builder.Services.AddSingleton(_ =>
            new LocalBatchQueue(Path.Combine(dataDirectory, "queue.db")));
        builder.Services.AddSingleton<WindowsUserSessionResolver>();
        builder.Services.AddSingleton<InteractiveTrayLauncher>();
        builder.Services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(20) });
        builder.Services.AddSingleton<SybeLioApiClient>();
        builder.Services.AddSingleton<RemoteUpdateExecutor>();
        builder.Services.AddSingleton<BlePollingWorker>();
        // The factory returns the singleton instead of letting `AddHostedService` construct its
        // own, so the running worker is the same instance the pipe server's delegates are bound
        // to.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<BlePollingWorker>());
        builder.Services.AddHostedService(sp =>
        {
            var worker = sp.GetRequiredService<BlePollingWorker>();
            // The pipe server receives only method groups bound to the worker, so each pipe
            // request runs on the shared worker instance.
            return new StatusPipeServer(
                sp.GetRequiredService<ILogger<StatusPipeServer>>(),
                worker.GetStatusSnapshot,
                worker.TriggerSyncNow,
                worker.ReloadConfiguration,
                worker.IngestRelayedPackets,
                worker.ReportAlertStatusFromTray,
                worker.SendMessageReplyFromTrayAsync,
                worker.AckMessageThreadFromTray,
                worker.DismissMessageFromTray);
        });

        var host = builder.Build();
        // Returns only when the host shuts down, after which the process exits with 0.
        await host.RunAsync();
        return 0;
    }
    /// <summary>
    /// Reads the options, restricts the data directory's permissions, then loads, merges and saves
    /// the config; any exception is written to stderr and gives exit code 1.
    /// </summary>
    private static int ConfigureFromArguments(string[] args, string dataDirectory)
    {
        try
        {
            var serverUrl = GetOption(args, "--server-url");
            var schoolId = GetOption(args, "--school-id");
            var enrollmentKey = GetOption(args, "--enrollment-key");
            var roomOrZone = GetOption(args, "--room-zone");
            var pollInterval = GetOption(args, "--poll-interval");
            // A presence-only flag: it can switch device names on, but leaving it out never
            // switches them off.
            var includeDeviceNames = args.Any(a => string.Equals(a, "--include-device-names", StringComparison.OrdinalIgnoreCase));
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var directory = new DirectoryInfo(dataDirectory);
                    var security = directory.GetAccessControl();
                    // Turns off inheritance and drops the inherited rules, so the two full-control
                    // rules added below, for LocalSystem and Administrators, apply to subfolders
                    // and files.
                    security.SetAccessRuleProtection(true, false);
                    var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    security.AddAccessRule(new FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                        FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
                    security.AddAccessRule(new FileSystemAccessRule(
                        new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
                        FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
                    directory.SetAccessControl(security);
                }
                catch
                {
                    // DPAPI already protects the enrollment credential; installer/admin is responsible for ACL management.
                }
            }
            var protector = new DpapiSecretProtector();
            var store = new ConfigStore(ConfigStore.DefaultConfigPath, protector);
            // Loading first means any option not supplied keeps its stored value.
            var config = store.Load();

            if (!string.IsNullOrWhiteSpace(serverUrl))
            {
                config.ServerUrl = serverUrl.Trim();
            }

            if (!string.IsNullOrWhiteSpace(schoolId))
            {
                // School support may assign one server-wide temporary ID for all
                // devices. However, an existing installed organization ID must
                // never be downgraded to that generic value by a later silent MSI
                // repair/update command. A real school ID remains configurable.
                if (!string.Equals(schoolId.Trim(), "school-default", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(config.SchoolId) ||
                    string.Equals(config.SchoolId, "school-default", StringComparison.OrdinalIgnoreCase))
                {
                    config.SchoolId = schoolId.Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(roomOrZone))
            {
                // Keep the same rule as school ID: a server-wide/default value
                // must never overwrite a real room/zone already configured on
                // the device. Operators can still update that device later.
                if (!string.Equals(roomOrZone.Trim(), "Unassigned", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(config.RoomOrZone) ||
                    string.Equals(config.RoomOrZone, "Unassigned", StringComparison.OrdinalIgnoreCase))
                {
                    config.RoomOrZone = roomOrZone.Trim();
                }
            }

            // A missing or non-numeric value leaves the interval unchanged; parsed values are
            // clamped, so 5 becomes 10 and 600 becomes 300.
            if (int.TryParse(pollInterval, out var interval))
            {
                config.PollIntervalSeconds = Math.Clamp(interval, 10, 300);
            }

            if (includeDeviceNames)
            {
                config.IncludePlaintextDeviceNames = true;
            }

            if (!string.IsNullOrWhiteSpace(enrollmentKey))
            {
                // The new key is stored first, and then the host ID and protected host token are
                // cleared in this same config object.
                store.SetEnrollmentKey(config, enrollmentKey.Trim());
                // Rotating the key means "enroll this agent again". Clear the
                // previous machine identity and host token.
                config.HostId = null;
                config.ProtectedHostApiToken = null;
            }

            // All merged changes are persisted by this one save; if it throws, the process reports
            // the error and returns 1.
            store.Save(config);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"SybeLio configuration failed: {ex.Message}");
            return 1;
        }
    }

    private static string? GetOption(string[] args, string flag)
    {
        // The loop stops one short of the end so a flag given as the last argument yields null;
        // the first match wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                var value = args[i + 1];
                // A following token that starts with `--` counts as no value, so `--school-id
                // --room-zone X` gives null for the school ID.
                return value.StartsWith("--", StringComparison.Ordinal) ? null : value;
            }
        }

        return null;
    }
}
