using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SybeLio.Core.Ble;
using SybeLio.Core.Configuration;
using SybeLio.Core.Models;
using SybeLio.Core.Network;
using SybeLio.Core.Storage;
using SybeLio.Service.Ble;
using SybeLio.Service.Identity;
using SybeLio.Service.Logging;
using SybeLio.Service.Updates;

namespace SybeLio.Service.Workers;

public sealed class BlePollingWorker : BackgroundService
{
    private readonly ILogger<BlePollingWorker> _logger;
    private readonly ConfigStore _configStore;
    private readonly LocalBatchQueue _queue;
    private readonly SybeLioApiClient _apiClient;
    private readonly WindowsUserSessionResolver _userResolver;
    private readonly InteractiveTrayLauncher _trayLauncher;
    private readonly RemoteLogBuffer _logBuffer;
    private readonly RemoteUpdateExecutor _updateExecutor;
    private readonly BleWindowAggregator _aggregator;
    private readonly WinRtBleScanner _bleScanner;
    /// <summary>
    /// Random per process start and paired with _batchSequence, which restarts from zero on each
    /// start, so BootId plus sequence number identifies a batch across restarts.
    /// </summary>
    private readonly string _bootId;
    private readonly string _appVersion;
    private readonly DateTimeOffset _startedAt;
    /// <summary>
    /// Starts at 0 with a maximum of 1, so ExecuteAsync's WaitAsync blocks until the poll interval
    /// times out or TriggerSyncNow releases it, and at most one early wake-up can be pending.
    /// </summary>
    private readonly SemaphoreSlim _syncSignal = new(0, 1);
    /// <summary>
    /// Used as a set (the byte value is ignored) of alert IDs the user dismissed at the tray;
    /// entries are never removed, so a dismissed alert stays suppressed for the life of the process
    /// even if the server keeps reporting it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _dismissedAlertIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Set of diagnostic request IDs already acted on; both the alert poll loop and batch upload
    /// responses can report the same pending request, and TryAdd on this set makes only the first
    /// report start a bundle.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _handledDiagRequestIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Binary lock that allows only one diagnostic bundle collection and upload to run at a time.
    /// </summary>
    private readonly SemaphoreSlim _diagBundleLock = new(1, 1);
    /// <summary>
    /// MinValue means no startup or hourly bundle has been scheduled yet, which
    /// ExecutePollCycleAsync uses to pick the startup trigger.
    /// </summary>
    private DateTimeOffset _lastHourlyBundleAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Volatile because it is written by the alert poll loop, the upload path and tray calls, and
    /// read by GetStatusSnapshot on other threads.
    /// </summary>
    private volatile ActiveEmergencyAlertDto? _activeAlert;
    private volatile List<HostActiveMessageThreadDto> _activeMessageThreads = new();

    /// <summary>
    /// Incremented with Interlocked.Increment, so the first batch of a run gets sequence 1.
    /// </summary>
    private long _batchSequence;
    private AgentConfig _config = new();
    private string? _hostApiToken;
    private int _lastWindowDeviceCount;
    private DateTimeOffset? _lastPollAt;
    private DateTimeOffset? _lastUploadAt;
    private string? _lastError;
    private LoggedInUserDto _lastUser = new();

    /// <summary>
    /// Tray relay metadata; status stays "unavailable" until the tray reports a non-blank status.
    /// </summary>
    private string _relayStatus = "unavailable";
    private string? _relayAdapterAddress;
    private string? _relayDiagnostics;
    private long _relayPacketsTotal;
    /// <summary>
    /// MinValue makes every freshness check (10, 20 or 45 seconds) fail until the first relay call,
    /// so the tray counts as disconnected at startup.
    /// </summary>
    private DateTimeOffset _lastRelayAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Makes the post-restart update check run at most once per process.
    /// </summary>
    private bool _postUpdateChecked;

    public BlePollingWorker(
        ILogger<BlePollingWorker> logger,
        ConfigStore configStore,
        LocalBatchQueue queue,
        SybeLioApiClient apiClient,
        WindowsUserSessionResolver userResolver,
        InteractiveTrayLauncher trayLauncher,
        RemoteLogBuffer logBuffer,
        RemoteUpdateExecutor updateExecutor)
    {
        _logger = logger;
        _configStore = configStore;
        _queue = queue;
        _apiClient = apiClient;
        _userResolver = userResolver;
        _trayLauncher = trayLauncher;
        _logBuffer = logBuffer;
        _updateExecutor = updateExecutor;
        _aggregator = new BleWindowAggregator();
        // The scanner feeds packets straight into the same aggregator as relayed packets, and its
        // status messages go to the information log.
        _bleScanner = new WinRtBleScanner(_aggregator.RecordPacket, msg => _logger.LogInformation("{BleMsg}", msg));
        _bootId = Guid.NewGuid().ToString("D"); // Generate a random BootId on every single service startup
        _appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.10";
        _startedAt = DateTimeOffset.UtcNow;
    }

    // ── Relay ingestion — called when the tray process sends scan data.
    // These packets are passed to the aggregator so they land in the same
    // batch as Session-0's own packets.
    public void IngestRelayedPackets(IReadOnlyList<BlePacket> packets, string? scannerStatus,
        string? adapterAddress, string? diagnostics)
    {
        // Always update metadata even when packets is empty (tray heartbeat)
        _lastRelayAt = DateTimeOffset.UtcNow;
        // Blank values never overwrite stored ones, so a heartbeat without metadata keeps the last
        // known status, adapter address and diagnostics.
        if (!string.IsNullOrWhiteSpace(scannerStatus)) _relayStatus = scannerStatus;
        // The adapter address is never cleared, so EffectiveAdapterAddress keeps returning it
        // after the tray stops relaying.
        if (!string.IsNullOrWhiteSpace(adapterAddress)) _relayAdapterAddress = adapterAddress;
        if (!string.IsNullOrWhiteSpace(diagnostics)) _relayDiagnostics = diagnostics;

        if (packets.Count > 0)
        {
            // Added with Interlocked because the total is read through Interlocked.Read on other
            // threads.
            Interlocked.Add(ref _relayPacketsTotal, packets.Count);
            foreach (var packet in packets)
            {
                _aggregator.RecordPacket(packet);
            }
        }
    }

    private string BuildDiagnosticLine()
    {
        // The tray counts as fresh for 45 seconds after its last relay call: a relay 30 seconds
        // ago is fresh, one 50 seconds ago gives "tray=disconnected".
        var trayFresh = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(45);
        var session0Summary = _bleScanner.DiagnosticSummary;
        // When the tray is fresh but never sent diagnostics text, the running relayed packet total
        // is shown instead.
        var session1Summary = trayFresh ? (_relayDiagnostics ?? $"relayPkts={Interlocked.Read(ref _relayPacketsTotal)}") : "tray=disconnected";
        return $"S0[{session0Summary}] | S1[{session1Summary}]";
    }

    private string BuildCompactOsVersion()
    {
        var trayFresh = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(45);
        // Yields text such as "10.0.19045.0 | s0:120/8 s1:off", cut to its first 128 characters
        // when longer.
        var compact = $"{Environment.OSVersion.Version} | s0:{_bleScanner.AdvPacketsReceived}/{_bleScanner.AepEventsReceived} s1:{(trayFresh ? (_relayDiagnostics ?? "ok") : "off")}";
        return compact.Length > 128 ? compact[..128] : compact;
    }

    /// <summary>
    /// Precedence: a fresh tray reporting "active" wins, then the local scanner if active, then any
    /// other non-blank status from a fresh tray, and otherwise the local scanner's status; for
    /// example a fresh tray with "disabled" and a scanner with "error" gives "disabled".
    /// </summary>
    private string EffectiveBluetoothStatus()
    {
        var trayFresh = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(45);
        if (trayFresh && _relayStatus == "active") return "active";
        if (_bleScanner.Status == "active") return "active";
        if (trayFresh && !string.IsNullOrWhiteSpace(_relayStatus)) return _relayStatus;
        return _bleScanner.Status;
    }

    /// <summary>
    /// Any address ever reported by the tray takes precedence over the local adapter address.
    /// </summary>
    private string EffectiveAdapterAddress() => _relayAdapterAddress ?? _bleScanner.AdapterAddress;

    public void TriggerSyncNow()
    {
        // Release on a semaphore already at its maximum count of 1 throws SemaphoreFullException.
        // It is only released when empty, because one pending wake-up is enough; a caller that
        // loses the race to another release finds that wake-up already pending.
        if (_syncSignal.CurrentCount == 0)
        {
            try
            {
                _syncSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }

    /// <summary>
    /// Reloads settings, the host token and the fingerprint key from the store, then wakes the main
    /// loop so a poll cycle runs right away with the new values.
    /// </summary>
    public void ReloadConfiguration()
    {
        _config = _configStore.Load();
        _hostApiToken = _configStore.ReadHostApiToken(_config);
        var key = _configStore.ReadFingerprintKey(_config);
        // Without a key the aggregator keeps whatever key it was configured with before.
        if (!string.IsNullOrWhiteSpace(key))
        {
            _aggregator.Configure(key, _config.IncludePlaintextDeviceNames);
        }

        TriggerSyncNow();
    }

    public AgentStatusSnapshot GetStatusSnapshot()
    {
        // Reads current fields without a lock, so values may come from slightly different moments;
        // the poll interval is clamped like in the main loop, e.g. 5 shows as 10 and 600 as 300.
        return new AgentStatusSnapshot
        {
            ServiceVersion = _appVersion,
            IsConfigured = _config.HasServerConfig,
            IsEnrolled = _config.IsEnrolled,
            SchoolId = _config.SchoolId,
            HostId = _config.HostId ?? string.Empty,
            ComputerName = Environment.MachineName,
            RoomOrZone = _config.RoomOrZone,
            ServerUrl = _config.ServerUrl,
            BluetoothStatus = EffectiveBluetoothStatus(),
            LoggedInUser = _lastUser,
            PollIntervalSeconds = Math.Clamp(_config.PollIntervalSeconds, 10, 300),
            CurrentWindowDeviceCount = _aggregator.CurrentDeviceCount,
            LastWindowDeviceCount = _lastWindowDeviceCount,
            QueuedBatchCount = _queue.Count(),
            LastPollAt = _lastPollAt,
            LastUploadAt = _lastUploadAt,
            LastError = _lastError,
            Diagnostics = BuildDiagnosticLine(),
            ActiveAlert = _activeAlert,
            ActiveMessageThreads = _activeMessageThreads,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Any non-blank status is forwarded to the server, but only the three known statuses change
    /// local state or are logged.
    /// </summary>
    public void ReportAlertStatusFromTray(string alertId, string status)
    {
        if (string.IsNullOrWhiteSpace(alertId) || string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        if (string.Equals(status, "dismissed_by_user", StringComparison.OrdinalIgnoreCase))
        {
            // Recording the ID here makes ApplyServerActiveAlert ignore the alert on later server
            // polls, so it does not reappear.
            _dismissedAlertIds[alertId] = 1;
            var current = _activeAlert;
            if (current is not null && string.Equals(current.AlertId, alertId, StringComparison.Ordinal))
            {
                _activeAlert = null;
            }
            _logger.LogInformation("Emergency alert {AlertId} dismissed locally by user (ESC x2).", alertId);
        }
        else if (string.Equals(status, "displaying", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Emergency alert {AlertId} is now displaying full-screen.", alertId);
        }
        else if (string.Equals(status, "closed_by_admin", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Emergency alert {AlertId} closed remotely by administrator.", alertId);
        }

        // Config and token are copied into locals before the background task starts, so the call
        // uses the values read now.
        var serverUrl = _config.ServerUrl;
        var hostId = _config.HostId;
        var token = _hostApiToken;
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Fire-and-forget with CancellationToken.None, so the report is not tied to service
        // shutdown and its result is not observed by the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await _apiClient.ReportAlertStatusAsync(
                    serverUrl,
                    token,
                    new HostAlertStatusRequestDto
                    {
                        HostId = hostId,
                        AlertId = alertId,
                        Status = status
                    },
                    CancellationToken.None);
            }
            catch
            {
                // best-effort tray acknowledgement reporting
            }
        });
    }

    /// <summary>
    /// A null alert or blank ID means the server has no active alert, which clears the cached one.
    /// </summary>
    private void ApplyServerActiveAlert(ActiveEmergencyAlertDto? incoming)
    {
        if (incoming is null || string.IsNullOrWhiteSpace(incoming.AlertId))
        {
            if (_activeAlert is not null)
            {
                _logger.LogInformation("Admin closed active emergency alert {AlertId}.", _activeAlert.AlertId);
                _activeAlert = null;
            }
            return;
        }

        // A user-dismissed alert is kept cleared while the server still reports it.
        if (_dismissedAlertIds.ContainsKey(incoming.AlertId))
        {
            if (_activeAlert is not null && string.Equals(_activeAlert.AlertId, incoming.AlertId, StringComparison.Ordinal))
            {
                _activeAlert = null;
            }
            return;
        }

        // The cached alert is replaced on every poll so changed fields show up, but the warning is
        // logged only when the alert ID changes.
        var isNew = _activeAlert is null || !string.Equals(_activeAlert.AlertId, incoming.AlertId, StringComparison.Ordinal);
        _activeAlert = incoming;
        if (isNew)
        {
            _logger.LogWarning("Received active emergency alert {AlertId} ({AlertType}): {Title}", incoming.AlertId, incoming.AlertType, incoming.Title);
        }

        // Uses a tighter 10-second window than the 45-second freshness check, and forces a tray
        // restart so the alert can be shown.
        var trayConnected = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(10);
        if (!trayConnected)
        {
            _trayLauncher.TryEnsureTrayRunning(forceRestart: true);
        }
    }

    private void ApplyServerActiveMessages(List<HostActiveMessageThreadDto>? incoming)
    {
        // Null means the server sent no thread list, so the cache is kept; an empty list clears
        // it.
        if (incoming is null) return;
        _activeMessageThreads = incoming;

        // True when any thread has unread messages or holds an admin message with "fullscreen"
        // priority that has no DismissedAt value.
        var hasFullscreenUnread = incoming.Any(t =>
            t.UnreadCount > 0 ||
            t.Messages.Any(m => string.Equals(m.SenderType, "admin", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(m.Priority, "fullscreen", StringComparison.OrdinalIgnoreCase) &&
                                string.IsNullOrWhiteSpace(m.DismissedAt)));

        if (hasFullscreenUnread)
        {
            var trayConnected = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(10);
            if (!trayConnected)
            {
                _trayLauncher.TryEnsureTrayRunning(forceRestart: true);
            }
        }
    }

    /// <summary>
    /// Returns a success flag and a user-facing message instead of throwing for empty input,
    /// missing enrollment or server failure.
    /// </summary>
    public async Task<(bool success, string message)> SendMessageReplyFromTrayAsync(string threadId, string body, string? senderName, CancellationToken ct)
    {
        var trimmed = body?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(threadId) || string.IsNullOrWhiteSpace(trimmed))
        {
            return (false, "Reply message cannot be empty.");
        }

        var serverUrl = _config.ServerUrl;
        var hostId = _config.HostId;
        var token = _hostApiToken;
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(token))
        {
            return (false, "Agent is not enrolled with SybeLio server yet.");
        }

        // Sender fallback order: the given name, then the user's display name, then the username,
        // then machine name with room, e.g. "LAB-07 (12)" for machine LAB-07 in room 12.
        var effectiveSender = !string.IsNullOrWhiteSpace(senderName) ? senderName.Trim()
                            : (!string.IsNullOrWhiteSpace(_lastUser.DisplayName) ? _lastUser.DisplayName
                            : (!string.IsNullOrWhiteSpace(_lastUser.Username) ? _lastUser.Username : Environment.MachineName + " (" + _config.RoomOrZone + ")"));
            
        var (success, error) = await _apiClient.SendHostMessageReplyAsync(
            serverUrl,
            token,
            new HostReplyMessageRequestDto
            {
                HostId = hostId,
                ThreadId = threadId,
                Body = trimmed,
                SenderName = effectiveSender
            },
            ct);

        if (!success)
        {
            _logger.LogWarning("Failed to deliver classroom message reply for thread {ThreadId}: {Error}", threadId, error);
            // Falls back to a generic message when the server call reports no error text.
            return (false, error ?? "Could not send reply to SybeLio server.");
        }

        // Optimistically update local list so the reply is shown instantly
        var now = DateTimeOffset.UtcNow.ToString("O");
        var currentThreads = _activeMessageThreads;
        // A new list is built and swapped in afterwards, so readers holding the previous list
        // never see a half-updated one.
        var updatedThreads = new List<HostActiveMessageThreadDto>(currentThreads.Count);
        foreach (var t in currentThreads)
        {
            if (string.Equals(t.ThreadId, threadId, StringComparison.Ordinal))
            {
                var newMessages = new List<HostMessageItemDto>(t.Messages)
                {
                    new HostMessageItemDto
                    {
                        // Prefixed local ID with a 32-hex-digit GUID; it lasts until the next
                        // server poll replaces the thread list.
                        Id = $"local-{Guid.NewGuid():N}",
                        SenderType = "host",
                        SenderName = effectiveSender,
                        Body = trimmed,
                        Priority = "normal",
                        CreatedAt = now
                    }
                };
                // The record copy leaves the original thread untouched for any reader of the old
                // list, while resetting the unread count and adding the reply.
                updatedThreads.Add(t with
                {
                    UnreadCount = 0,
                    LastMessageAt = now,
                    Messages = newMessages
                });
            }
            else
            {
                updatedThreads.Add(t);
            }
        }

        _activeMessageThreads = updatedThreads;
        _logger.LogInformation("Delivered classroom message reply for thread {ThreadId}.", threadId);
        return (true, "Reply delivered.");
    }

    public void AckMessageThreadFromTray(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId)) return;

        var current = _activeMessageThreads;
        // The list is rebuilt only when the thread exists and has unread messages; the server
        // acknowledgement below is still sent either way when enrolled.
        if (current.Any(t => string.Equals(t.ThreadId, threadId, StringComparison.Ordinal) && t.UnreadCount > 0))
        {
            _activeMessageThreads = current
                .Select(t => string.Equals(t.ThreadId, threadId, StringComparison.Ordinal) ? t with { UnreadCount = 0 } : t)
                .ToList();
        }

        var serverUrl = _config.ServerUrl;
        var hostId = _config.HostId;
        var token = _hostApiToken;
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await _apiClient.AckHostMessagesAsync(
                    serverUrl,
                    token,
                    new HostAckMessagesRequestDto
                    {
                        HostId = hostId,
                        ThreadId = threadId
                    },
                    CancellationToken.None);
            }
            catch
            {
                // best-effort tray ack
            }
        });
    }

    public void DismissMessageFromTray(string threadId, string? messageId)
    {
        if (string.IsNullOrWhiteSpace(threadId)) return;

        var nowIso = DateTimeOffset.UtcNow.ToString("O");
        // Same fallback chain as replies, minus an explicit sender name.
        var effectiveUser = !string.IsNullOrWhiteSpace(_lastUser.DisplayName) ? _lastUser.DisplayName
                          : (!string.IsNullOrWhiteSpace(_lastUser.Username) ? _lastUser.Username : Environment.MachineName + " (" + _config.RoomOrZone + ")");

        // Update cache: mark fullscreen messages in this thread as closed locally
        var current = _activeMessageThreads;
        _activeMessageThreads = current
            .Select(t =>
            {
                if (!string.Equals(t.ThreadId, threadId, StringComparison.Ordinal)) return t;
                var updMessages = t.Messages
                    .Select(m =>
                    {
                        // With a blank messageId every undismissed admin fullscreen message in the
                        // thread is closed; otherwise only the one with the matching ID.
                        var shouldClose = string.Equals(m.SenderType, "admin", StringComparison.OrdinalIgnoreCase) &&
                                          string.Equals(m.Priority, "fullscreen", StringComparison.OrdinalIgnoreCase) &&
                                          string.IsNullOrWhiteSpace(m.DismissedAt) &&
                                          (string.IsNullOrWhiteSpace(messageId) || string.Equals(m.Id, messageId, StringComparison.Ordinal));
                        // An existing ReadAt is kept; only unread messages get the dismissal time
                        // as their read time.
                        return shouldClose ? m with { DismissedAt = nowIso, DismissedBy = effectiveUser, ReadAt = m.ReadAt ?? nowIso } : m;
                    })
                    .ToList();
                // The thread's unread count is zeroed even when no message matched.
                return t with { UnreadCount = 0, Messages = updMessages };
            })
            .ToList();

        _logger.LogInformation("Full-screen classroom message {MessageId} in thread {ThreadId} closed by {User}.", messageId ?? "(all)", threadId, effectiveUser);

        var serverUrl = _config.ServerUrl;
        var hostId = _config.HostId;
        var token = _hostApiToken;
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(token)) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await _apiClient.DismissHostMessageAsync(
                    serverUrl,
                    token,
                    new HostDismissMessageRequestDto
                    {
                        HostId = hostId,
                        ThreadId = threadId,
                        MessageId = string.IsNullOrWhiteSpace(messageId) ? null : messageId,
                        DismissedBy = effectiveUser
                    },
                    CancellationToken.None);
            }
            catch { }
        });
    }

    /// <summary>
    /// After an initial 3-second delay, each pass makes sure the tray is running, fetches server
    /// state when enrolled, then waits 5 seconds, so passes are spaced 5 seconds plus the fetch
    /// time.
    /// </summary>
    private async Task RunEmergencyAlertPollLoopAsync(CancellationToken ct)
    {
        // First check shortly after startup
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Starts the tray if it has not relayed for 20 seconds, without the forced restart
                // used for alerts and messages.
                var trayConnected = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(20);
                if (!trayConnected)
                {
                    _trayLauncher.TryEnsureTrayRunning();
                }

                var serverUrl = _config.ServerUrl;
                var hostId = _config.HostId;
                var token = _hostApiToken;
                if (!string.IsNullOrWhiteSpace(serverUrl) && !string.IsNullOrWhiteSpace(hostId) && !string.IsNullOrWhiteSpace(token))
                {
                    var (ok, alert, messages, pendingDiag) = await _apiClient.FetchActiveAlertAsync(serverUrl, token, hostId, ct);
                    // Alerts, messages and diagnostic requests are applied only when the fetch
                    // reports success, so a failed call leaves cached state unchanged.
                    if (ok)
                    {
                        ApplyServerActiveAlert(alert);
                        ApplyServerActiveMessages(messages);
                        HandlePendingDiagnosticRequest(pendingDiag);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Other failures are logged at debug level only and the loop keeps running.
                _logger.LogDebug(ex, "Emergency alert poll check failed.");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("SybeLio Windows BLE Polling Service v{Version} starting (BootId={BootId}).",
            _appVersion, _bootId);

        // ReloadConfiguration releases the sync semaphore, so the first WaitAsync below returns at
        // once and a poll cycle runs right after startup.
        ReloadConfiguration();

        // Start BLE scanner immediately at startup
        await _bleScanner.EnsureStartedAsync(stoppingToken);

        // Started without awaiting so alert polling runs alongside the batch loop; it is awaited
        // only after the loop exits.
        var alertPollTask = RunEmergencyAlertPollLoopAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Clamped to 10–300 seconds and re-read each pass, so an interval changed by
            // enrollment applies to the next wait.
            var pollSeconds = Math.Clamp(_config.PollIntervalSeconds, 10, 300);
            try
            {
                // The timeout-versus-signal result is ignored because both lead to a poll cycle.
                await _syncSignal.WaitAsync(TimeSpan.FromSeconds(pollSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await ExecutePollCycleAsync(stoppingToken);
        }

        try
        {
            // Lets the alert loop observe the same stopping token and finish before the scanner is
            // stopped.
            await alertPollTask;
        }
        catch (OperationCanceledException) { }

        _bleScanner.StopWatcher();
        _logger.LogInformation("SybeLio Windows BLE Polling Service stopped.");
    }

    private async Task ExecutePollCycleAsync(CancellationToken ct)
    {
        try
        {
            // Called every cycle as well as at startup.
            await _bleScanner.EnsureStartedAsync(ct);

            _lastUser = _userResolver.GetCurrentLoggedInUser();
            _lastPollAt = DateTimeOffset.UtcNow;

            // While not configured or not enrolled, settings are reloaded from the store each
            // cycle so values written by installer or tray setup are picked up; once enrolled, the
            // in-memory config is used.
            if (!_config.HasServerConfig || !_config.IsEnrolled)
            {
                _config = _configStore.Load();
            }

            if (!_config.HasServerConfig)
            {
                _lastError = "Not configured: set Server URL and School Enrollment Key via installer or tray setup.";
                return;
            }

            // Auto-enrollment when school key exists but host is missing
            if (!_config.IsEnrolled)
            {
                // If enrollment fails the cycle ends here without flushing the aggregator or
                // building a batch.
                var enrolled = await TryAutoEnrollAsync(ct);
                if (!enrolled)
                {
                    return;
                }
            }

            // Re-reads the token when it is still missing, for example when ReloadConfiguration
            // ran before credentials were stored.
            if (string.IsNullOrWhiteSpace(_hostApiToken))
            {
                _hostApiToken = _configStore.ReadHostApiToken(_config);
            }

            // The fingerprint key is re-applied to the aggregator every cycle.
            var key = _configStore.ReadFingerprintKey(_config);
            if (!string.IsNullOrWhiteSpace(key))
            {
                _aggregator.Configure(key, _config.IncludePlaintextDeviceNames);
            }

            // Emit a live snapshot of everything the AEP watcher has accumulated.
            _bleScanner.EmitLiveAepSnapshot();

            // The current UTC time closes the window; the observation count is kept for the status
            // snapshot.
            var (windowStarted, windowEnded, observations) = _aggregator.Flush(DateTimeOffset.UtcNow);
            _lastWindowDeviceCount = observations.Count;

            // The sequence advances only when a batch is actually built.
            var seq = Interlocked.Increment(ref _batchSequence);
            var batch = new WindowsIngestBatchDto
            {
                SchemaVersion = 2,
                HostId = _config.HostId,
                BootId = _bootId,
                BatchSequence = seq,
                WindowStartedAt = windowStarted.UtcDateTime.ToString("O"),
                WindowEndedAt = windowEnded.UtcDateTime.ToString("O"),
                ComputerName = Environment.MachineName,
                RoomOrZone = _config.RoomOrZone,
                OsVersion = BuildCompactOsVersion(),
                AppVersion = _appVersion,
                BluetoothAdapterAddress = EffectiveAdapterAddress(),
                BluetoothStatus = EffectiveBluetoothStatus() switch
                {
                    "active" => "active",
                    "disabled" => "disabled",
                    "unavailable" => "unavailable",
                    _ => "error"
                },
                LoggedInUser = _lastUser,
                Observations = observations
            };

            // The new batch is enqueued first and then uploaded from the queue like older pending
            // batches, so a failed upload leaves it queued.
            _queue.Enqueue(batch);
            await PumpQueueAsync(ct);

            // Check once whether a new version was installed before this restart.
            if (!_postUpdateChecked && !string.IsNullOrWhiteSpace(_hostApiToken) && !string.IsNullOrWhiteSpace(_config.HostId))
            {
                // The flag is set before the await, so an exception in the reconcile call does not
                // make it run again next cycle.
                _postUpdateChecked = true;
                await _updateExecutor.ReconcilePostRestartMarkerAsync(
                    _config.ServerUrl, _config.HostId, _hostApiToken, _appVersion, ct);
            }

            // Runs every cycle after the batch upload, sending the light heartbeat and a slice of
            // pending logs.
            await ShipDiagnosticsAndLogsAsync(ct);

            // Startup & background diagnostics checks
            var now = DateTimeOffset.UtcNow;
            // The startup bundle waits until the service has run 40 seconds: with a 30-second
            // interval the cycles at about 0 and 30 seconds skip it and the one near 60 seconds
            // schedules it; later bundles need an hour since the last one.
            var isStartupRun = _lastHourlyBundleAt == DateTimeOffset.MinValue && (now - _startedAt) >= TimeSpan.FromSeconds(40);
            var isHourlyElapsed = _lastHourlyBundleAt != DateTimeOffset.MinValue && (now - _lastHourlyBundleAt) >= TimeSpan.FromHours(1);

            if (isStartupRun || isHourlyElapsed)
            {
                var trigger = isStartupRun ? "startup" : "hourly";
                // Stamped before starting the task so the next cycle does not schedule another;
                // the bundle lock also prevents overlapping collections.
                _lastHourlyBundleAt = now;
                _ = Task.Run(() => CollectAndUploadDiagnosticBundleAsync(trigger, null, CancellationToken.None));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here; any other error is recorded in _lastError for the
            // snapshot and ends the cycle.
            _lastError = ex.Message;
            _logger.LogError(ex, "Error during 30-second BLE poll cycle.");
        }
    }

    private async Task ShipDiagnosticsAndLogsAsync(CancellationToken ct)
    {
        // The heartbeat needs the host token and host ID, so nothing is sent before enrollment.
        if (string.IsNullOrWhiteSpace(_hostApiToken) || string.IsNullOrWhiteSpace(_config.HostId))
        {
            return;
        }

        // ── FAST SERVICE HEARTBEAT ─────────────────────────────────────────
        // Only uses cheap property reads + a small log buffer drain. The heavy
        // collection is reserved for the manual pull and the hourly background check.
        var trayFresh = DateTimeOffset.UtcNow - _lastRelayAt < TimeSpan.FromSeconds(45);

        double mem = 0;
        // Working set converted from bytes to megabytes with one decimal, e.g. 157286400 bytes
        // gives 150.0; on failure it stays 0.
        try { mem = Math.Round(Process.GetCurrentProcess().WorkingSet64 / 1048576.0, 1); } catch { }

        var diag = new HostDiagnosticsDto
        {
            OsVersion = Environment.OSVersion.VersionString,
            AppVersion = _appVersion,
            ComputerName = Environment.MachineName,
            RoomOrZone = _config.RoomOrZone,
            BluetoothAdapterAddress = EffectiveAdapterAddress(),
            BluetoothCapabilities = _bleScanner.CapabilitiesSummary,
            Session0Summary = _bleScanner.DiagnosticSummary,
            Session1Summary = trayFresh ? (_relayDiagnostics ?? $"relayPkts={Interlocked.Read(ref _relayPacketsTotal)}") : "tray=not running",
            UptimeSeconds = (long)(DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
            WorkingSetMb = mem,
            QueuedBatches = _queue.Count(),
            LastPollAt = _lastPollAt?.UtcDateTime.ToString("O"),
            LastUploadAt = _lastUploadAt?.UtcDateTime.ToString("O"),
            LastError = _lastError
        };

        // Drain only a small batch of pending log entries
        var logs = _logBuffer.DrainPending(80);

        // The upload result is not checked here.
        await _apiClient.UploadLogsAsync(
            _config.ServerUrl,
            _hostApiToken,
            new HostLogsBatchDto
            {
                HostId = _config.HostId,
                Diagnostics = diag,
                Entries = logs
            },
            ct);
    }

    // Poll cycle handler: records the request ID and starts an async bundle upload,
    // so the poll cycle returns immediately.
    private void HandlePendingDiagnosticRequest(PendingDiagnosticRequestDto? req)
    {
        // Requests with no ID are ignored.
        if (req is null || string.IsNullOrWhiteSpace(req.RequestId)) return;
        
        // TryAdd succeeds only the first time an ID is seen, so a request repeated by later polls
        // or upload responses starts one bundle.
        if (!_handledDiagRequestIds.TryAdd(req.RequestId, 1))
        {
            return; // Already received and queued this request
        }

        _logger.LogInformation(
            "Received instant diagnostic pull request {RequestId} from {RequestedBy} (reason: {Reason}). Collecting full hardware & debug bundle...", 
            req.RequestId, req.RequestedBy, req.Reason ?? "admin panel");

        // Runs in the background with CancellationToken.None so the caller returns immediately and
        // the bundle is not tied to service shutdown.
        _ = Task.Run(() => CollectAndUploadDiagnosticBundleAsync("manual", req.RequestId, CancellationToken.None));
    }

    private async Task CollectAndUploadDiagnosticBundleAsync(string trigger, string? requestId, CancellationToken ct)
    {
        var serverUrl = _config.ServerUrl;
        var hostId = _config.HostId;
        var token = _hostApiToken;

        // Without enrollment nothing is collected; the request ID stays in the handled set, so
        // that request is not started again.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(hostId) || string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Wait up to 10 seconds for any other concurrent bundle collection to finish
        var acquired = await _diagBundleLock.WaitAsync(TimeSpan.FromSeconds(10), ct);
        if (!acquired)
        {
            // When the lock is not obtained within 10 seconds the bundle is skipped, not queued.
            return;
        }

        try
        {
            var sw = Stopwatch.StartNew();
            // Gathers the worker's current state and shared services for the collector, which
            // builds the bundle from them.
            var ctx = new SystemDiagnosticsCollector.RuntimeContext(
                trigger,
                _bootId,
                _appVersion,
                _startedAt,
                _config,
                _bleScanner,
                EffectiveBluetoothStatus(),
                EffectiveAdapterAddress(),
                _relayDiagnostics,
                Interlocked.Read(ref _relayPacketsTotal),
                _lastRelayAt,
                _lastUser,
                _queue.Count(),
                _aggregator.CurrentDeviceCount,
                _lastWindowDeviceCount,
                _lastPollAt,
                _lastUploadAt,
                _lastError,
                _logBuffer,
                _apiClient);

            var bundleResult = await SystemDiagnosticsCollector.CollectAsync(ctx, ct);

            var request = new HostDiagnosticBundleUploadDto
            {
                HostId = hostId,
                RequestId = requestId,
                Trigger = trigger,
                AppVersion = _appVersion,
                CollectedAt = DateTimeOffset.UtcNow.ToString("O"),
                Bundle = bundleResult
            };

            var (ok, msg) = await _apiClient.UploadDiagnosticBundleAsync(serverUrl, token, request, ct);
            // Elapsed time covers both collection and upload.
            sw.Stop();

            if (ok)
            {
                _logger.LogInformation("Uploaded {Trigger} diagnostic bundle (RequestId={RequestId}) in {ElapsedMs}ms.", 
                    trigger, requestId ?? "auto", sw.ElapsedMilliseconds);
            }
            else
            {
                _logger.LogWarning("Failed to upload {Trigger} diagnostic bundle (RequestId={RequestId}): {Error}", 
                    trigger, requestId ?? "auto", msg);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error collecting/uploading {Trigger} diagnostic bundle.", trigger);
        }
        finally
        {
            // Reached only after the lock was obtained, since the timeout path returns before the
            // try block.
            _diagBundleLock.Release();
        }
    }

    private async Task<bool> TryAutoEnrollAsync(CancellationToken ct)
    {
        // Enrollment needs the school enrollment key; without one the host stays unenrolled and
        // each cycle stops here.
        var enrollmentKey = _configStore.ReadEnrollmentKey(_config);
        if (string.IsNullOrWhiteSpace(enrollmentKey))
        {
            _lastError = "Missing school enrollment key. Configure via SybeLio tray app or reinstall with ENROLLMENT_KEY.";
            return false;
        }

        try
        {
            _logger.LogInformation("Enrolling Windows host {ComputerName} into school {SchoolId}...",
                Environment.MachineName, _config.SchoolId);

            var response = await _apiClient.EnrollAsync(
                _config.ServerUrl,
                enrollmentKey,
                new HostEnrollRequestDto
                {
                    SchoolId = _config.SchoolId,
                    ComputerName = Environment.MachineName,
                    MachineGuidHash = _userResolver.GetMachineGuidHash(),
                    RoomOrZone = _config.RoomOrZone,
                    OsVersion = Environment.OSVersion.VersionString,
                    AppVersion = _appVersion,
                    BluetoothAdapterAddress = _bleScanner.AdapterAddress
                },
                ct);

            // Stores the host ID, token and fingerprint key returned by the server, and takes the
            // room from the response.
            _configStore.SetEnrolledCredentials(_config, response.HostId, response.HostApiToken, response.FingerprintKey);
            _config.RoomOrZone = response.RoomOrZone;

            // Apply server-supplied polling override if present
            if (response.PollIntervalSeconds >= 10)
            {
                _config.PollIntervalSeconds = response.PollIntervalSeconds;
            }

            _configStore.Save(_config);

            // The token and aggregator key are applied in memory at once, so this same cycle can
            // build and upload a batch.
            _hostApiToken = response.HostApiToken;
            _aggregator.Configure(response.FingerprintKey, _config.IncludePlaintextDeviceNames);
            _lastError = null;

            _logger.LogInformation("Enrolled successfully as HostId={HostId}.", response.HostId);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failure leaves IsEnrolled unchanged, so the next cycle tries again.
            _lastError = "Enrollment failed: " + ex.Message;
            _logger.LogWarning(ex, "Host enrollment failed; will retry on next poll interval.");
            return false;
        }
    }

    private async Task PumpQueueAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_hostApiToken))
        {
            return;
        }

        // At most 15 pending records are handled per call, oldest handling and order being up to
        // the queue.
        var pending = _queue.PeekPending(15);
        foreach (var record in pending)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }

            var result = await _apiClient.UploadBatchJsonAsync(
                _config.ServerUrl,
                _hostApiToken,
                record.PayloadJson,
                ct);

            switch (result.Outcome)
            {
                // Success removes the record and applies everything the server returned with the
                // response: host config, alert, messages and diagnostic request.
                case UploadOutcome.Succeeded:
                    _queue.MarkDelivered(record.Id);
                    _lastUploadAt = DateTimeOffset.UtcNow;
                    _lastError = null;
                    ApplyServerHostConfig(result.HostConfig);
                    ApplyServerActiveAlert(result.ActiveAlert);
                    ApplyServerActiveMessages(result.ActiveMessageThreads);
                    HandlePendingDiagnosticRequest(result.PendingDiagnosticRequest);

                    // If the server returned a pending update, kick it off in the background
                    if (result.PendingUpdate is not null && !string.IsNullOrWhiteSpace(_config.HostId))
                    {
                        // The token was checked non-blank at the top of the method, hence the
                        // null-forgiving operator.
                        _updateExecutor.StartUpdateInBackground(
                            _config.ServerUrl,
                            _config.HostId,
                            _hostApiToken!,
                            _appVersion,
                            result.PendingUpdate);
                    }
                    break;

                case UploadOutcome.PermanentFailure:
                    _logger.LogWarning("Dropping permanently rejected batch {EventId} ({Status}): {Body}",
                        record.EventId, result.StatusCode, result.Message);
                    // A permanently rejected batch is marked delivered so it drops out of the
                    // queue instead of being retried.
                    _queue.MarkDelivered(record.Id);
                    _lastError = $"Server rejected batch ({result.StatusCode})";
                    break;

                case UploadOutcome.Unauthorized:
                    // Unauthorized and retryable failures mark the record failed and return,
                    // leaving the remaining records for a later cycle.
                    _queue.MarkFailed(record.Id, "401 Unauthorized");
                    _lastError = "Host token unauthorized or disabled by administrator.";
                    return;

                case UploadOutcome.RetryableFailure:
                    _queue.MarkFailed(record.Id, result.Message ?? "Network error");
                    _lastError = "Offline/retryable upload error: " + result.Message;
                    return;
            }
        }
    }

    private void ApplyServerHostConfig(HostRemoteConfigDto? remote)
    {
        if (remote is null)
        {
            return;
        }

        var changed = false;
        // Values are trimmed before comparing, so a remote " Lab 3 " matches a local "Lab 3" and
        // causes no change.
        if (!string.IsNullOrWhiteSpace(remote.RoomOrZone) &&
            !string.Equals(_config.RoomOrZone, remote.RoomOrZone.Trim(), StringComparison.Ordinal))
        {
            var oldRoom = _config.RoomOrZone;
            _config.RoomOrZone = remote.RoomOrZone.Trim();
            changed = true;
            _logger.LogInformation("Synchronized Room/Zone from admin console: '{OldRoom}' -> '{NewRoom}'.", oldRoom, _config.RoomOrZone);
        }

        if (!string.IsNullOrWhiteSpace(remote.SchoolId) &&
            !string.Equals(_config.SchoolId, remote.SchoolId.Trim(), StringComparison.Ordinal))
        {
            var oldSchool = _config.SchoolId;
            _config.SchoolId = remote.SchoolId.Trim();
            changed = true;
            _logger.LogInformation("Synchronized SchoolId from admin console: '{OldSchool}' -> '{NewSchool}'.", oldSchool, _config.SchoolId);
        }

        if (changed)
        {
            // The config is saved only when room or school actually changed.
            _configStore.Save(_config);
        }
    }

    public override void Dispose()
    {
        // Stops scanning and frees the sync semaphore before the base class disposes its own
        // resources.
        _bleScanner.Dispose();
        _syncSignal.Dispose();
        base.Dispose();
    }
}
