/*
 * Runs the tray side of the agent on the WinForms UI thread. A 2-second timer drives
 * RefreshAndRelayAsync, which drains BLE packets queued by the scanner callback and sends them to
 * the background service over the pipe; the status snapshot that comes back is kept in _latest.
 * The snapshot then sets the tray icon and tooltip, updates the status window, and is reconciled
 * against the full-screen emergency alert forms, the full-screen message overlay and the classroom
 * message window. Alert and message IDs dismissed locally are kept in sets so later snapshots
 * don't reopen them, and dismissals, replies and acknowledgements go back over the pipe as
 * fire-and-forget requests.
 */
using System.Collections.Concurrent;
using SybeLio.Core.Ble;
using SybeLio.Core.Configuration;
using SybeLio.Core.Ipc;
using SybeLio.Core.Models;
using SybeLio.Service.Ble;
using SybeLio.Service.Security;

namespace SybeLio.Tray;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _notifyIcon;
    private readonly System.Windows.Forms.Timer _pollTimer;
    private readonly Icon _greenIcon;
    private readonly Icon _amberIcon;
    private readonly Icon _redIcon;
    private readonly WinRtBleScanner _bleScanner;
    /// <summary>
    /// Filled by the scanner callback and drained by each tick; the concurrent queue lets
    /// enqueueing and dequeueing run at the same time.
    /// </summary>
    private readonly ConcurrentQueue<BlePacket> _packetBuffer = new();
    private readonly ToolStripMenuItem _messagesMenuItem;
    private StatusForm? _statusForm;
    private readonly List<EmergencyAlertForm> _alertForms = new();
    private KioskMessageForm? _messageForm;
    private readonly List<FullscreenMessageForm> _fullscreenMessageForms = new();
    /// <summary>
    /// Overlay messages the user closed here, so a snapshot that still lists them without
    /// DismissedAt doesn't reopen them.
    /// </summary>
    private readonly HashSet<string> _locallyDismissedFullscreenMessageIds = new(StringComparer.Ordinal);
    /// <summary>
    /// ID of the overlay message on screen; null whenever CloseAllFullscreenMessageForms has run.
    /// </summary>
    private string? _displayedFullscreenMessageId;
    /// <summary>
    /// Admin message IDs already handled; an ID added here for the first time counts as new and can
    /// pop up the message window.
    /// </summary>
    private readonly HashSet<string> _seenAdminMessageIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays false until the first non-null snapshot reaches ReconcileClassroomMessages, which then
    /// seeds _seenAdminMessageIds instead of treating every existing message as new.
    /// </summary>
    private bool _initializedMessages;
    /// <summary>
    /// Alert ID shown by the open alert forms; CloseAllAlertForms sets it back to null.
    /// </summary>
    private string? _displayedAlertId;
    /// <summary>
    /// Alerts closed with double Esc. An ID leaves this set only through the status window's
    /// re-show action.
    /// </summary>
    private readonly HashSet<string> _locallyDismissedAlertIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Last snapshot from the service. It is null while the service is unreachable and is also
    /// replaced by message-reply responses.
    /// </summary>
    private AgentStatusSnapshot? _latest;
    /// <summary>
    /// 0 or 1, set with Interlocked so timer ticks never overlap.
    /// </summary>
    private int _tickInFlight;
    /// <summary>
    /// Counts only the ticks that got past the _tickInFlight guard.
    /// </summary>
    private int _tickCount;

    public TrayApplicationContext()
    {
        _greenIcon = GlassTheme.CreateTrayShieldIcon(GlassTheme.StatusGreen);
        _amberIcon = GlassTheme.CreateTrayShieldIcon(GlassTheme.StatusAmber);
        _redIcon = GlassTheme.CreateTrayShieldIcon(GlassTheme.StatusRed);
        // The scanner delivers each captured packet to OnBlePacketCaptured.
        _bleScanner = new WinRtBleScanner(OnBlePacketCaptured);

        var menu = new ContextMenuStrip
        {
            Renderer = new GlassContextMenuRenderer(),
            ShowImageMargin = false,
            Font = GlassTheme.FontRegular(9.2f),
            Padding = new Padding(4, 6, 4, 6)
        };
        menu.Items.Add(new ToolStripMenuItem("Open SybeLio", null, (_, _) => ShowStatusForm()) { Font = GlassTheme.FontSemiBold(9.2f) });
        _messagesMenuItem = new ToolStripMenuItem("Classroom Messages", null, (_, _) => ShowMessagesForm(activate: true));
        menu.Items.Add(_messagesMenuItem);
        menu.Items.Add(new ToolStripMenuItem("Check Status Now", null, async (_, _) =>
        {
            try
            {
                await SyncNowAsync();
            }
            catch (Exception)
            {
                // As in the status window, a failed check is not rethrown on the UI thread.
            }
        }));
        menu.Items.Add(new ToolStripMenuItem("Settings...", null, (_, _) => ShowSetupDialog()));
        menu.Items.Add(new ToolStripSeparator());
        // Calls ExitThread, which ends this application context rather than only hiding the icon.
        menu.Items.Add(new ToolStripMenuItem("Hide Tray Icon", null, (_, _) => ExitThread()));

        // Starts amber with a connecting tooltip until the first snapshot arrives.
        _notifyIcon = new NotifyIcon
        {
            Icon = _amberIcon,
            Text = "SybeLio — Connecting...",
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowStatusForm();
        // A left single click also opens the status window; the right button is left to the
        // context menu.
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowStatusForm();
            }
        };

        // A WinForms timer raises Tick on the UI thread, so forms can be touched from the tick.
        // Because the handler awaits, the timer keeps ticking during a slow pipe call, which the
        // _tickInFlight guard absorbs.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _pollTimer.Tick += async (_, _) => await RefreshAndRelayAsync();
        _pollTimer.Start();
        // Runs the first refresh at once instead of waiting for the first 2-second tick.
        _ = RefreshAndRelayAsync();
    }

    private void OnBlePacketCaptured(BlePacket packet)
    {
        // Holds at most about 2000 packets. While the queue is full, new packets are dropped
        // rather than queued, until a tick drains it.
        if (_packetBuffer.Count < 2000)
        {
            _packetBuffer.Enqueue(packet);
        }
    }

    private async Task RefreshAndRelayAsync()
    {
        // Exchange returns the previous value, so a tick that finds 1 returns without touching the
        // queue. Example: if a pipe call takes 5 s, the ticks at 2 s and 4 s return at once.
        if (Interlocked.Exchange(ref _tickInFlight, 1) == 1)
        {
            return;
        }
        try
        {
            await _bleScanner.EnsureStartedAsync();
            // Every 12th tick that gets past the guard, about every 24 s at the 2000 ms interval,
            // the scanner emits a snapshot.
            if (++_tickCount % 12 == 0)
            {
                _bleScanner.EmitLiveAepSnapshot();
            }

            // Sends at most 500 packets per tick and leaves the rest for later ticks. An empty
            // batch is still sent, so the call also serves as the status poll.
            var batch = new List<BlePacket>();
            while (batch.Count < 500 && _packetBuffer.TryDequeue(out var packet))
            {
                batch.Add(packet);
            }

            var response = await PipeClient.SendRequestAsync(new PipeRequest
            {
                Command = "ingest_packets",
                Packets = batch,
                ScannerStatus = _bleScanner.Status,
                AdapterAddress = _bleScanner.AdapterAddress,
                Diagnostics = _bleScanner.DiagnosticSummary
            });
            // A null response clears the previous snapshot, so the icon and both reconcile steps
            // see no status.
            _latest = response?.Status;

            // Order matters: an active alert shows red before enrollment or Bluetooth state is
            // checked.
            if (_latest is null)
            {
                _notifyIcon.Icon = _redIcon;
                _notifyIcon.Text = "SybeLio — Connecting...";
            }
            else if (_latest.ActiveAlert is not null)
            {
                _notifyIcon.Icon = _redIcon;
                _notifyIcon.Text = TruncateTooltip("SybeLio — " + _latest.ActiveAlert.Title);
            }
            else if (!_latest.IsEnrolled || _latest.BluetoothStatus != "active")
            {
                // Agent still enrolling or Bluetooth off — show amber not green.
                _notifyIcon.Icon = _amberIcon;
                // Only "disabled" gets its own text; any other non-active value reads as
                // connecting.
                _notifyIcon.Text = _latest.BluetoothStatus == "disabled"
                    ? "SybeLio — Bluetooth Turned Off"
                    : "SybeLio — Connecting to Campus";
            }
            else
            {
                _notifyIcon.Icon = _greenIcon;
                // Unread counts are summed across threads, so 1 gives "1 Unread Message" and 3
                // gives "3 Unread Messages". With no unread messages the tooltip shows the room,
                // or just "Protected" when the room is blank or "Unassigned".
                var unread = _latest.ActiveMessageThreads?.Sum(t => t.UnreadCount) ?? 0;
                var room = string.IsNullOrWhiteSpace(_latest.RoomOrZone) ||
                           string.Equals(_latest.RoomOrZone, "Unassigned", StringComparison.OrdinalIgnoreCase)
                    ? "Protected"
                    : "Protected (" + _latest.RoomOrZone + ")";
                _notifyIcon.Text = unread > 0
                    ? TruncateTooltip($"SybeLio — {unread} Unread Message{(unread == 1 ? "" : "s")}")
                    : TruncateTooltip("SybeLio — " + room);
            }

            // A hidden status window isn't updated; ShowStatusForm pushes _latest when it opens.
            if (_statusForm is { Visible: true })
            {
                _statusForm.UpdateSnapshot(_latest);
            }

            // The alert is reconciled before messages, so the message step sees the current
            // _alertForms count and keeps any overlay closed under an alert.
            ReconcileEmergencyAlert(_latest);
            ReconcileClassroomMessages(_latest);
        }
        finally
        {
            // Reset in finally so a failing pipe call doesn't make every later tick skip.
            Interlocked.Exchange(ref _tickInFlight, 0);
        }
    }

    private void ReconcileEmergencyAlert(AgentStatusSnapshot? snapshot)
    {
        // A tick without a snapshot says nothing of the alert, so the forms stay as they are.
        if (snapshot is null)
        {
            return;
        }

        var alert = snapshot.ActiveAlert;
        // With no usable alert ID, open forms are closed and the service is told
        // "closed_by_admin". Nothing is sent when no alert was on screen.
        if (alert is null || string.IsNullOrWhiteSpace(alert.AlertId))
        {
            if (_displayedAlertId is not null)
            {
                var closedId = _displayedAlertId;
                CloseAllAlertForms();
                _ = SendAlertStatusAsync(closedId, "closed_by_admin");
            }
            return;
        }

        // The status window records the alert on every tick that carries one, even when it is
        // dismissed or already shown.
        _statusForm?.RecordNotice(alert);

        if (_locallyDismissedAlertIds.Contains(alert.AlertId))
        {
            return;
        }

        // The same alert with forms still open needs nothing; a different ID replaces the forms.
        if (string.Equals(_displayedAlertId, alert.AlertId, StringComparison.Ordinal) && _alertForms.Count > 0)
        {
            return;
        }

        DisplayAlertFullScreen(alert, snapshot);
    }

    private void DisplayAlertFullScreen(ActiveEmergencyAlertDto incoming, AgentStatusSnapshot? snapshot)
    {
        // CloseAllAlertForms clears _displayedAlertId, so the new ID must be set after it.
        CloseAllAlertForms();
        _displayedAlertId = incoming.AlertId;

        // If IssuedAt doesn't parse, the footer uses the current local time; "g" is the short date
        // and time format.
        var issuedLocal = DateTimeOffset.TryParse(incoming.IssuedAt, out var parsed)
            ? parsed.ToLocalTime().ToString("g")
            : DateTime.Now.ToString("g");
        // The location is the room unless it is blank or "Unassigned", then the snapshot's
        // computer name, then this machine's name.
        var kioskLocation = !string.IsNullOrWhiteSpace(snapshot?.RoomOrZone) &&
                             !string.Equals(snapshot.RoomOrZone, "Unassigned", StringComparison.OrdinalIgnoreCase)
            ? snapshot.RoomOrZone
            : snapshot?.ComputerName ?? Environment.MachineName;
        var footer = "SybeLio Campus Alert  ·  " + kioskLocation + "  ·  " + issuedLocal;

        // Falls back to the primary screen if none are listed, so at least one form opens.
        var screens = Screen.AllScreens.Length == 0 ? [Screen.PrimaryScreen] : Screen.AllScreens;
        EmergencyAlertForm? focus = null;
        foreach (var screen in screens)
        {
            var form = new EmergencyAlertForm(incoming, footer, screen, HandleUserDoubleEscDismiss);
            _alertForms.Add(form);
            form.Show();
            // Keyboard focus goes to the primary screen's form, or to the first form if no screen
            // is primary.
            if (screen.Primary || focus is null)
            {
                focus = form;
            }
        }

        focus?.FocusForKeyboard();
        // "displaying" is reported on every display, including a re-show from the status window.
        _ = SendAlertStatusAsync(incoming.AlertId, "displaying");
    }

    private void HandleUserDoubleEscDismiss(string alertId)
    {
        // The ID is recorded before closing, so the next tick's reconcile doesn't open the forms
        // again.
        _locallyDismissedAlertIds.Add(alertId);
        CloseAllAlertForms();
        _ = SendAlertStatusAsync(alertId, "dismissed_by_user");
    }

    private void CloseAllAlertForms()
    {
        _displayedAlertId = null;
        // Iterates over a copy and ignores exceptions from each form; the list is cleared in any
        // case.
        foreach (var form in _alertForms.ToArray())
        {
            try
            {
                if (!form.IsDisposed)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch
            {
            }
        }
        _alertForms.Clear();
    }

    /// <summary>
    /// Fire-and-forget: a failed send is ignored and not retried.
    /// </summary>
    private static async Task SendAlertStatusAsync(string alertId, string status)
    {
        try
        {
            await PipeClient.SendRequestAsync(new PipeRequest
            {
                Command = "alert_status",
                AlertId = alertId,
                AlertStatus = status
            });
        }
        catch
        {
        }
    }

    private void ReconcileClassroomMessages(AgentStatusSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        // Missing threads count as empty, which also resets the menu text to "Classroom Messages".
        var threads = snapshot.ActiveMessageThreads ?? new List<HostActiveMessageThreadDto>();
        var totalUnread = threads.Sum(t => t.UnreadCount);
        _messagesMenuItem.Text = totalUnread > 0
            ? $"Classroom Messages ({totalUnread} unread)"
            : "Classroom Messages";

        HostActiveMessageThreadDto? fullscreenThread = null;
        HostMessageItemDto? fullscreenMessage = null;
        // An overlay candidate is an admin message with "fullscreen" priority and an ID that is
        // dismissed neither by the server nor locally.
        foreach (var thread in threads)
        {
            foreach (var msg in thread.Messages)
            {
                if (!string.Equals(msg.SenderType, "admin", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!string.Equals(msg.Priority, "fullscreen", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(msg.Id))
                {
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(msg.DismissedAt))
                {
                    continue;
                }
                if (_locallyDismissedFullscreenMessageIds.Contains(msg.Id))
                {
                    continue;
                }
                // Newest fullscreen message across all threads.
                if (fullscreenMessage is null ||
                    string.CompareOrdinal(msg.CreatedAt, fullscreenMessage.CreatedAt) > 0)
                {
                    fullscreenThread = thread;
                    fullscreenMessage = msg;
                }
            }
        }

        // Open alert forms take precedence: any overlay is closed while an alert is up. Otherwise
        // the overlay is shown when its message changed or its forms were closed.
        if (_alertForms.Count > 0 || fullscreenMessage is null || fullscreenThread is null)
        {
            if (_fullscreenMessageForms.Count > 0)
            {
                CloseAllFullscreenMessageForms();
            }
        }
        else if (!string.Equals(_displayedFullscreenMessageId, fullscreenMessage.Id, StringComparison.Ordinal)
                 || _fullscreenMessageForms.Count == 0)
        {
            // Marking the ID seen keeps the new-message scan below from handling it again.
            _seenAdminMessageIds.Add(fullscreenMessage.Id);
            ShowFullscreenMessageOverlay(fullscreenThread, fullscreenMessage, BuildRoomCaption(snapshot));
        }

        string? firstNewThreadId = null;
        // On the first snapshot every existing admin message is marked seen. The window opens only
        // for the first thread that has unread items and a non-fullscreen admin message.
        if (!_initializedMessages)
        {
            _initializedMessages = true;
            foreach (var thread in threads)
            {
                if (thread.UnreadCount > 0 && thread.Messages.Any(m =>
                    string.Equals(m.SenderType, "admin", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(m.Priority, "fullscreen", StringComparison.OrdinalIgnoreCase))
                    && firstNewThreadId is null)
                {
                    firstNewThreadId = thread.ThreadId;
                }
                foreach (var msg in thread.Messages)
                {
                    if (string.Equals(msg.SenderType, "admin", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(msg.Id))
                    {
                        _seenAdminMessageIds.Add(msg.Id);
                    }
                }
            }
        }
        else
        {
            foreach (var thread in threads)
            {
                foreach (var msg in thread.Messages)
                {
                    if (!string.Equals(msg.SenderType, "admin", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // HashSet.Add both tests and records, so each admin ID is handled once. Each
                    // new non-fullscreen message sets firstNewThreadId to its thread, so the
                    // thread scanned last wins.
                    if (string.IsNullOrWhiteSpace(msg.Id) || !_seenAdminMessageIds.Add(msg.Id))
                    {
                        continue;
                    }
                    if (!string.Equals(msg.Priority, "fullscreen", StringComparison.OrdinalIgnoreCase))
                    {
                        firstNewThreadId = thread.ThreadId;
                    }
                }
            }
        }

        var roomCaption = BuildRoomCaption(snapshot);

        // An open message window gets the new threads on every snapshot, even with nothing new.
        if (_messageForm is not null && !_messageForm.IsDisposed)
        {
            _messageForm.UpdateThreads(threads, roomCaption, firstNewThreadId);
        }

        // The sound and pop-up happen only when nothing full-screen is open. activate: false shows
        // the window without taking focus.
        if (!string.IsNullOrWhiteSpace(firstNewThreadId) &&
            _alertForms.Count == 0 &&
            _fullscreenMessageForms.Count == 0)
        {
            try
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch
            {
            }
            ShowMessagesForm(activate: false, preferredThreadId: firstNewThreadId);
        }
    }

    private void ShowFullscreenMessageOverlay(HostActiveMessageThreadDto thread, HostMessageItemDto message, string roomCaption)
    {
        // Closing first clears _displayedFullscreenMessageId, which is set again below.
        CloseAllFullscreenMessageForms();

        // The overlay hides the message window rather than disposing it, so it can be shown again
        // later.
        if (_messageForm is { Visible: true })
        {
            _messageForm.Hide();
        }

        _displayedFullscreenMessageId = message.Id;

        try
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
        catch
        {
        }

        var screens = Screen.AllScreens.Length == 0 ? [Screen.PrimaryScreen] : Screen.AllScreens;
        FullscreenMessageForm? focus = null;
        foreach (var screen in screens)
        {
            // A screen counts as primary if Windows says so or if it is the only screen. With
            // several screens and none primary, focus goes to the first form.
            var isPrimary = screen.Primary || (focus is null && screens.Length == 1);
            var form = new FullscreenMessageForm(
                thread,
                message,
                roomCaption,
                screen,
                isPrimary,
                HandleFullscreenMessageDismissed,
                HandleFullscreenMessageReplyAndDismissAsync);
            _fullscreenMessageForms.Add(form);
            form.Show();
            if (isPrimary || focus is null)
            {
                focus = form;
            }
        }

        focus?.FocusOverlay();
    }

    private void HandleFullscreenMessageDismissed(string threadId, string messageId)
    {
        // A blank ID isn't recorded, but the forms still close and the dismissal is still sent.
        if (!string.IsNullOrWhiteSpace(messageId))
        {
            _locallyDismissedFullscreenMessageIds.Add(messageId);
        }
        CloseAllFullscreenMessageForms();
        _ = SendDismissMessageAsync(threadId, messageId);
    }

    private async Task<(bool Ok, string Error)> HandleFullscreenMessageReplyAndDismissAsync(string threadId, string messageId, string replyBody)
    {
        // The overlay is dismissed only after the reply succeeds. On failure it stays open and the
        // error goes back to the form.
        var (ok, error) = await SendMessageReplyAsync(threadId, replyBody);
        if (ok)
        {
            HandleFullscreenMessageDismissed(threadId, messageId);
        }
        return (ok, error);
    }

    private void CloseAllFullscreenMessageForms()
    {
        _displayedFullscreenMessageId = null;
        // Same pattern as CloseAllAlertForms: iterate over a copy, ignore failures, then clear the
        // list.
        foreach (var form in _fullscreenMessageForms.ToArray())
        {
            try
            {
                if (!form.IsDisposed)
                {
                    form.Close();
                    form.Dispose();
                }
            }
            catch
            {
            }
        }
        _fullscreenMessageForms.Clear();
    }

    private static async Task SendDismissMessageAsync(string threadId, string messageId)
    {
        try
        {
            await PipeClient.SendRequestAsync(new PipeRequest
            {
                Command = "dismiss_message",
                ThreadId = threadId,
                MessageId = messageId
            });
        }
        catch
        {
        }
    }

    private void ShowMessagesForm(bool activate, string? preferredThreadId = null)
    {
        // The window is created on first use and again after it has been disposed.
        if (_messageForm is null || _messageForm.IsDisposed)
        {
            _messageForm = new KioskMessageForm(SendMessageReplyAsync, AckMessageThread);
        }

        // Filled from _latest, so it shows the last snapshot even between ticks.
        _messageForm.UpdateThreads(_latest?.ActiveMessageThreads ?? new(), BuildRoomCaption(_latest), preferredThreadId);
        _messageForm.ShowBottomRight(activate);
    }

    private async Task<(bool Ok, string Error)> SendMessageReplyAsync(string threadId, string body)
    {
        // The response's snapshot replaces _latest right away, so the reply shows up without
        // waiting for the next tick.
        var response = await PipeClient.SendRequestAsync(new PipeRequest
        {
            Command = "send_message_reply",
            ThreadId = threadId,
            MessageBody = body
        });

        if (response?.Status is not null)
        {
            _latest = response.Status;
            if (_messageForm is not null && !_messageForm.IsDisposed)
            {
                _messageForm.UpdateThreads(_latest.ActiveMessageThreads ?? new(), BuildRoomCaption(_latest), threadId);
            }
        }

        // A null response counts as failure, with a fixed message for the caller to show.
        return (response?.Ok ?? false, response?.Message ?? "Could not reach SybeLio background service.");
    }

    private static void AckMessageThread(string threadId)
    {
        if (string.IsNullOrWhiteSpace(threadId))
        {
            return;
        }

        // Runs on the thread pool as fire-and-forget; errors are ignored.
        _ = Task.Run(async () =>
        {
            try
            {
                await PipeClient.SendRequestAsync(new PipeRequest
                {
                    Command = "ack_message_thread",
                    ThreadId = threadId
                });
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Example: RoomOrZone "Unassigned" with an empty ComputerName falls through to
    /// Environment.MachineName.
    /// </summary>
    private static string BuildRoomCaption(AgentStatusSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return Environment.MachineName;
        }
        if (!string.IsNullOrWhiteSpace(snapshot.RoomOrZone) &&
            !string.Equals(snapshot.RoomOrZone, "Unassigned", StringComparison.OrdinalIgnoreCase))
        {
            return snapshot.RoomOrZone;
        }
        if (!string.IsNullOrWhiteSpace(snapshot.ComputerName))
        {
            return snapshot.ComputerName;
        }
        return Environment.MachineName;
    }

    /// <summary>
    /// Keeps the tooltip within 63 characters. After the 11-character "SybeLio — " prefix, 52
    /// remain for the title.
    /// </summary>
    private static string TruncateTooltip(string text) =>
        text.Length <= 63 ? text : text[..63];

    /// <summary>
    /// If a tick is already running, RefreshAndRelayAsync returns at once, so either refresh here
    /// may do nothing; the second one picks up the result of "sync_now".
    /// </summary>
    private async Task SyncNowAsync()
    {
        await RefreshAndRelayAsync();
        await PipeClient.SendCommandAsync("sync_now");
        await RefreshAndRelayAsync();
    }

    private void ShowStatusForm()
    {
        // Created lazily. The last callback clears the local dismissal and shows the current alert
        // again.
        if (_statusForm is null || _statusForm.IsDisposed)
        {
            _statusForm = new StatusForm(SyncNowAsync, ShowSetupDialog, () => ShowMessagesForm(activate: true), () =>
            {
                var active = _latest?.ActiveAlert;
                if (active is not null)
                {
                    // Removing the ID first means later reconciles no longer treat this alert as
                    // dismissed.
                    _locallyDismissedAlertIds.Remove(active.AlertId);
                    DisplayAlertFullScreen(active, _latest);
                }
            });
        }
        // Pushes the snapshot on each open, since ticks skip a hidden window.
        _statusForm.UpdateSnapshot(_latest);
        _statusForm.Show();
        _statusForm.Activate();
    }

    private void ShowSetupDialog()
    {
        try
        {
            // Loads the config with a DPAPI secret protector; a failed load falls into the catches
            // below.
            var store = new ConfigStore(ConfigStore.DefaultConfigPath, new DpapiSecretProtector());
            var config = store.Load();
            using var dialog = new SetupDialog(config);
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            config.ServerUrl = dialog.ServerUrl;
            // Blank fields get defaults. "Unassigned" is the room value that BuildRoomCaption and
            // the tooltip treat as no room.
            config.SchoolId = string.IsNullOrWhiteSpace(dialog.SchoolId) ? "school-default" : dialog.SchoolId;
            config.RoomOrZone = string.IsNullOrWhiteSpace(dialog.RoomOrZone) ? "Unassigned" : dialog.RoomOrZone;
            config.IncludePlaintextDeviceNames = dialog.IncludePlaintextNames;
            // A new enrollment key clears HostId and the protected API token, so the saved config
            // no longer carries the previous host identity.
            if (!string.IsNullOrWhiteSpace(dialog.EnrollmentKey))
            {
                store.SetEnrollmentKey(config, dialog.EnrollmentKey);
                config.HostId = null;
                config.ProtectedHostApiToken = null;
            }
            store.Save(config);
            // Asks the service to reload without waiting for an answer.
            _ = PipeClient.SendCommandAsync("reload_config");
            GlassMessageDialog.ShowNotice(
                "Settings Saved",
                "Your SybeLio settings have been updated. Campus protection is connecting now.",
                GlassTheme.StatusGreen);
        }
        catch (UnauthorizedAccessException)
        {
            // Writing the config without administrator rights raises UnauthorizedAccessException,
            // which gets its own notice.
            GlassMessageDialog.ShowNotice(
                "Administrator Access Needed",
                "Changing school settings requires Windows Administrator permission. Please contact your school IT administrator.",
                GlassTheme.StatusAmber);
        }
        catch (Exception ex)
        {
            GlassMessageDialog.ShowNotice(
                "Could Not Save Settings",
                $"Please try again or contact school IT support.\n\n{ex.Message}",
                GlassTheme.StatusRed);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseAllAlertForms();
            CloseAllFullscreenMessageForms();
            _statusForm?.Dispose();
            if (_messageForm is not null && !_messageForm.IsDisposed)
            {
                _messageForm.Dispose();
            }
            _bleScanner.Dispose();
            _pollTimer.Dispose();
            // The icon is hidden before it is disposed so it disappears from the tray.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _greenIcon.Dispose();
            _amberIcon.Dispose();
            _redIcon.Dispose();
        }
        base.Dispose(disposing);
    }
}
