// Part of the stand-in for the school server: the state it keeps, in memory only.
using System.Security.Cryptography;
using SybeLio.Core.Models;

namespace SybeLio.Stubs.Server;

/// <summary>An enrolled host: its credentials and the room and school the server holds for it.</summary>
public sealed record HostRecord(
    string HostId,
    string Token,
    string FingerprintKey,
    string SchoolId,
    string ComputerName,
    string RoomOrZone,
    string EnrolledAt,
    HostEnrollRequestDto Enrollment);

/// <summary>One body a host sent, with when and from which host it arrived.</summary>
public sealed record Received<T>(string ReceivedAt, string HostId, T Body);

/// <summary>An ingested batch with the event id the server gave it.</summary>
public sealed record ReceivedBatch(string ReceivedAt, string HostId, string EventId, WindowsIngestBatchDto Batch);

/// <summary>An installer an admin pushed, with the bytes the download URL serves.</summary>
public sealed record UpdateJob(PendingUpdateCommandDto Command, byte[] Content);

public sealed record AdminAlertRequest(string? AlertType, string? Title, string? Subtitle, string? Message);

public sealed record AdminMessageRequest(string? ThreadId, string? Subject, string? AdminName, string? Body, string? Priority);

public sealed record AdminDiagnosticRequest(string? RequestedBy, string? Reason);

/// <summary>Content is the installer file, base64 in the JSON.</summary>
public sealed record AdminUpdateRequest(string? TargetVersion, string? InstallerType, string? Filename, byte[]? Content);

/// <summary>A blank HostId applies the values to every enrolled host; blank values are left as they are.</summary>
public sealed record AdminHostConfigRequest(string? HostId, string? RoomOrZone, string? SchoolId);

/// <summary>
/// Everything the server knows, kept in memory only. Every member takes the one lock, so
/// concurrent host and admin calls see whole updates.
/// </summary>
public sealed class SchoolState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, HostRecord> _hostsByToken = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HostRemoteConfigDto> _adminHostConfigs = new(StringComparer.Ordinal);
    private readonly List<ReceivedBatch> _batches = new();
    private readonly List<Received<HostLogsBatchDto>> _logs = new();
    private readonly List<Received<HostDiagnosticBundleUploadDto>> _bundles = new();
    private readonly List<Received<HostAlertStatusRequestDto>> _alertStatuses = new();
    private readonly List<Received<HostUpdateStatusRequestDto>> _updateStatuses = new();
    private readonly List<HostActiveMessageThreadDto> _threads = new();
    /// <summary>Hosts that reported any status for the current update job; it is no longer offered to them.</summary>
    private readonly HashSet<string> _hostsDoneWithUpdate = new(StringComparer.Ordinal);
    private ActiveEmergencyAlertDto? _alert;
    private PendingDiagnosticRequestDto? _diagnosticRequest;
    private UpdateJob? _update;

    public static string Now() => DateTimeOffset.UtcNow.ToString("O");

    public HostRecord Enroll(HostEnrollRequestDto request)
    {
        var host = new HostRecord(
            HostId: Guid.NewGuid().ToString("D"),
            Token: RandomNumberGenerator.GetHexString(64, lowercase: true),
            FingerprintKey: RandomNumberGenerator.GetHexString(64, lowercase: true),
            SchoolId: request.SchoolId,
            ComputerName: request.ComputerName,
            RoomOrZone: string.IsNullOrWhiteSpace(request.RoomOrZone) ? "Unassigned" : request.RoomOrZone,
            EnrolledAt: Now(),
            Enrollment: request);
        lock (_gate)
        {
            _hostsByToken[host.Token] = host;
        }
        return host;
    }

    public HostRecord? FindByToken(string token)
    {
        lock (_gate)
        {
            return _hostsByToken.GetValueOrDefault(token);
        }
    }

    public IngestResponseDto Ingest(HostRecord host, WindowsIngestBatchDto batch)
    {
        var eventId = Guid.NewGuid().ToString("D");
        lock (_gate)
        {
            _batches.Add(new ReceivedBatch(Now(), host.HostId, eventId, batch));
            return new IngestResponseDto
            {
                Accepted = true,
                EventId = eventId,
                Observations = batch.Observations.Count,
                // Only a host config an admin set is sent, so a room changed on the host itself stays.
                HostConfig = _adminHostConfigs.GetValueOrDefault(host.HostId),
                ActiveAlert = _alert,
                ActiveMessageThreads = _threads.ToList(),
                PendingDiagnosticRequest = _diagnosticRequest,
                PendingUpdate = _update is not null && !_hostsDoneWithUpdate.Contains(host.HostId) ? _update.Command : null
            };
        }
    }

    public ActiveAlertResponseDto ActiveAlert()
    {
        lock (_gate)
        {
            return new ActiveAlertResponseDto
            {
                ActiveAlert = _alert,
                ActiveMessageThreads = _threads.ToList(),
                PendingDiagnosticRequest = _diagnosticRequest
            };
        }
    }

    public void AddLogs(HostRecord host, HostLogsBatchDto logs)
    {
        lock (_gate) _logs.Add(new(Now(), host.HostId, logs));
    }

    /// <summary>A bundle carrying the pending request's id answers it, and the request is withdrawn.</summary>
    public void AddBundle(HostRecord host, HostDiagnosticBundleUploadDto bundle)
    {
        lock (_gate)
        {
            _bundles.Add(new(Now(), host.HostId, bundle));
            if (_diagnosticRequest is not null && string.Equals(bundle.RequestId, _diagnosticRequest.RequestId, StringComparison.Ordinal))
            {
                _diagnosticRequest = null;
            }
        }
    }

    public void AddAlertStatus(HostRecord host, HostAlertStatusRequestDto status)
    {
        lock (_gate) _alertStatuses.Add(new(Now(), host.HostId, status));
    }

    public void AddUpdateStatus(HostRecord host, HostUpdateStatusRequestDto status)
    {
        lock (_gate)
        {
            _updateStatuses.Add(new(Now(), host.HostId, status));
            if (_update is not null && string.Equals(status.JobId, _update.Command.JobId, StringComparison.Ordinal))
            {
                _hostsDoneWithUpdate.Add(host.HostId);
            }
        }
    }

    /// <summary>Adds the host's reply to its thread; false when no such thread exists.</summary>
    public bool AddReply(HostRecord host, HostReplyMessageRequestDto reply)
    {
        var now = Now();
        return UpdateThread(reply.ThreadId, t => t with
        {
            LastMessageAt = now,
            Messages = t.Messages.Append(new HostMessageItemDto
            {
                Id = Guid.NewGuid().ToString("D"),
                SenderType = "host",
                SenderName = reply.SenderName ?? host.ComputerName,
                Body = reply.Body,
                Priority = "normal",
                CreatedAt = now
            }).ToList()
        });
    }

    /// <summary>Zeroes the thread's unread count and stamps its unread admin messages as read.</summary>
    public bool Ack(string threadId)
    {
        var now = Now();
        return UpdateThread(threadId, t => t with
        {
            UnreadCount = 0,
            Messages = t.Messages
                .Select(m => m.SenderType == "admin" && m.ReadAt is null ? m with { ReadAt = now } : m)
                .ToList()
        });
    }

    /// <summary>
    /// Marks the named message dismissed, or with no message id every undismissed full-screen admin
    /// message of the thread; the thread counts as read, as the host's own cache has it.
    /// </summary>
    public bool Dismiss(HostDismissMessageRequestDto request)
    {
        var now = Now();
        return UpdateThread(request.ThreadId, t => t with
        {
            UnreadCount = 0,
            Messages = t.Messages
                .Select(m =>
                {
                    var hit = string.IsNullOrWhiteSpace(request.MessageId)
                        ? m.SenderType == "admin" && m.Priority == "fullscreen" && m.DismissedAt is null
                        : m.Id == request.MessageId;
                    return hit ? m with { DismissedAt = now, DismissedBy = request.DismissedBy, ReadAt = m.ReadAt ?? now } : m;
                })
                .ToList()
        });
    }

    public ActiveEmergencyAlertDto RaiseAlert(AdminAlertRequest request)
    {
        var alert = new ActiveEmergencyAlertDto
        {
            AlertId = Guid.NewGuid().ToString("D"),
            AlertType = request.AlertType,
            Title = request.Title ?? "",
            Subtitle = request.Subtitle ?? "",
            Message = request.Message ?? "",
            IssuedAt = Now()
        };
        lock (_gate) _alert = alert;
        return alert;
    }

    public void ClearAlert()
    {
        lock (_gate) _alert = null;
    }

    /// <summary>Adds an admin message, creating the thread when its id is new, and counts it unread.</summary>
    public HostActiveMessageThreadDto AddAdminMessage(AdminMessageRequest request)
    {
        var now = Now();
        var threadId = string.IsNullOrWhiteSpace(request.ThreadId) ? Guid.NewGuid().ToString("D") : request.ThreadId;
        var message = new HostMessageItemDto
        {
            Id = Guid.NewGuid().ToString("D"),
            SenderType = "admin",
            SenderName = request.AdminName,
            Body = request.Body ?? "",
            Priority = string.IsNullOrWhiteSpace(request.Priority) ? "normal" : request.Priority,
            CreatedAt = now
        };
        lock (_gate)
        {
            var index = _threads.FindIndex(t => t.ThreadId == threadId);
            var thread = index >= 0
                ? _threads[index]
                : new HostActiveMessageThreadDto { ThreadId = threadId, Subject = request.Subject ?? "", AdminName = request.AdminName ?? "" };
            thread = thread with
            {
                UnreadCount = thread.UnreadCount + 1,
                LastMessageAt = now,
                Messages = thread.Messages.Append(message).ToList()
            };
            if (index >= 0) _threads[index] = thread; else _threads.Add(thread);
            return thread;
        }
    }

    public PendingDiagnosticRequestDto RequestDiagnostics(AdminDiagnosticRequest request)
    {
        var pending = new PendingDiagnosticRequestDto
        {
            RequestId = Guid.NewGuid().ToString("D"),
            RequestedBy = string.IsNullOrWhiteSpace(request.RequestedBy) ? "admin" : request.RequestedBy,
            Reason = request.Reason ?? "",
            RequestedAt = Now()
        };
        lock (_gate) _diagnosticRequest = pending;
        return pending;
    }

    /// <summary>Keeps the installer, replacing any earlier job, and offers it to every host again.</summary>
    public PendingUpdateCommandDto PublishUpdate(string targetVersion, string? installerType, string filename, byte[] content)
    {
        var jobId = Guid.NewGuid().ToString("D");
        var command = new PendingUpdateCommandDto
        {
            JobId = jobId,
            TargetVersion = targetVersion,
            Filename = filename,
            SizeBytes = content.LongLength,
            DownloadUrl = $"api/updates/{jobId}/download",
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
            InstallerType = installerType
        };
        lock (_gate)
        {
            _update = new UpdateJob(command, content);
            _hostsDoneWithUpdate.Clear();
        }
        return command;
    }

    public UpdateJob? FindUpdate(string jobId)
    {
        lock (_gate)
        {
            return _update is not null && _update.Command.JobId == jobId ? _update : null;
        }
    }

    /// <summary>Applies room and school to one host, or to all when no host id is given; returns the hosts changed.</summary>
    public List<HostRecord> SetHostConfig(AdminHostConfigRequest request)
    {
        lock (_gate)
        {
            var changed = new List<HostRecord>();
            foreach (var host in _hostsByToken.Values.ToList())
            {
                if (!string.IsNullOrWhiteSpace(request.HostId) && host.HostId != request.HostId) continue;
                var updated = host with
                {
                    RoomOrZone = string.IsNullOrWhiteSpace(request.RoomOrZone) ? host.RoomOrZone : request.RoomOrZone,
                    SchoolId = string.IsNullOrWhiteSpace(request.SchoolId) ? host.SchoolId : request.SchoolId
                };
                _hostsByToken[host.Token] = updated;
                _adminHostConfigs[host.HostId] = new HostRemoteConfigDto { RoomOrZone = updated.RoomOrZone, SchoolId = updated.SchoolId };
                changed.Add(updated);
            }
            return changed;
        }
    }

    public object Snapshot()
    {
        lock (_gate)
        {
            return new
            {
                hosts = _hostsByToken.Values.ToList(),
                batches = _batches.ToList(),
                logs = _logs.ToList(),
                diagnosticBundles = _bundles.ToList(),
                alertStatuses = _alertStatuses.ToList(),
                updateStatuses = _updateStatuses.ToList(),
                activeAlert = _alert,
                messageThreads = _threads.ToList(),
                pendingDiagnosticRequest = _diagnosticRequest,
                pendingUpdate = _update?.Command
            };
        }
    }

    private bool UpdateThread(string threadId, Func<HostActiveMessageThreadDto, HostActiveMessageThreadDto> change)
    {
        lock (_gate)
        {
            var index = _threads.FindIndex(t => t.ThreadId == threadId);
            if (index < 0) return false;
            _threads[index] = change(_threads[index]);
            return true;
        }
    }
}
