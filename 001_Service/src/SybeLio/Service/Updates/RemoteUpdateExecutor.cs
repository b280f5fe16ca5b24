using Microsoft.Extensions.Logging;
using SybeLio.Core.Configuration;
using SybeLio.Core.Models;
using SybeLio.Core.Network;
using System.Diagnostics;
using System.Text.Json;

namespace SybeLio.Service.Updates;

/// <summary>
/// Applies admin-pushed software updates on the Windows host:
/// download the installer, check the integrity hash on this host, then silently run the
/// installer (Inno Setup /VERYSILENT or msiexec /qn). Every step is reported back to the server
/// so the progress of the update is visible there.
///
/// A small marker file is written immediately before the installer starts so that, after the
/// service restarts on the new build, ReconcilePostRestartMarkerAsync can confirm completion
/// ("succeeded") or report a version mismatch ("failed") instead of silently leaving the host
/// stuck forever.
/// </summary>
public sealed class RemoteUpdateExecutor
{
    /// <summary>
    /// Gate admitting at most one update at a time; held from StartUpdateInBackground until the
    /// background task finishes.
    /// </summary>
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly ILogger<RemoteUpdateExecutor> _logger;
    private readonly SybeLioApiClient _apiClient;
    private readonly string _updatesDir;
    private readonly string _markerPath;

    public RemoteUpdateExecutor(ILogger<RemoteUpdateExecutor> logger, SybeLioApiClient apiClient)
    {
        _logger = logger;
        _apiClient = apiClient;
        _updatesDir = Path.Combine(ConfigStore.DefaultDataDirectory, "updates");
        _markerPath = Path.Combine(_updatesDir, "pending_update.json");
    }

    /// <summary>
    /// Called once on every service start: if a previous run left a "pending update" marker
    /// behind (the installer replaced the binaries and restarted this service), compare the
    /// running version against the marker and report back the terminal "succeeded"/"failed" state
    /// that that earlier process could never send itself. Best-effort; a failed report just leaves
    /// the marker in place to be retried on the next start.
    /// </summary>
    public async Task ReconcilePostRestartMarkerAsync(
        string serverUrl,
        string hostId,
        string hostApiToken,
        string currentVersion,
        CancellationToken ct)
    {
        // No marker is the normal start; nothing to report.
        if (!File.Exists(_markerPath))
        {
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(_markerPath, ct);
            var marker = JsonSerializer.Deserialize<PendingUpdateMarker>(json);
            // A JSON "null" yields no marker and the file is dropped; malformed JSON throws into
            // the catch below and the file stays.
            if (marker is null)
            {
                File.Delete(_markerPath);
                return;
            }

            // Case-insensitive match only; any other running version, including the previous one,
            // is reported as "failed".
            var upgraded = string.Equals(currentVersion, marker.TargetVersion, StringComparison.OrdinalIgnoreCase);
            var status = upgraded ? "succeeded" : "failed";
            var message = upgraded
                ? $"Successfully upgraded from v{marker.PreviousVersion} to v{currentVersion}."
                : $"Service restarted on v{currentVersion} instead of expected v{marker.TargetVersion}.";

            _logger.LogInformation("Post-update check for job {JobId}: {Status} — {Message}", marker.JobId, status, message);

            var sent = await _apiClient.ReportUpdateStatusAsync(
                serverUrl,
                hostApiToken,
                new HostUpdateStatusRequestDto
                {
                    HostId = hostId,
                    JobId = marker.JobId,
                    Status = status,
                    CurrentVersion = currentVersion,
                    Message = message,
                },
                ct);

            if (sent)
            {
                // Only clear the marker once the server has definitely heard back; otherwise we
                // want to retry reporting on the next service start instead of silently losing it.
                File.Delete(_markerPath);
            }
        }
        catch (Exception ex)
        {
            // Swallowed so service start continues; the marker stays for the next start.
            _logger.LogWarning(ex, "Could not reconcile pending_update.json marker.");
        }
    }

    /// <summary>
    /// Starts the update in a fire-and-forget task so the caller returns immediately
    /// instead of blocking for the entire download.
    /// Progress is reported back through <see cref="ReportAsync"/> instead.
    /// </summary>
    public void StartUpdateInBackground(
        string serverUrl,
        string hostId,
        string hostApiToken,
        string currentVersion,
        PendingUpdateCommandDto command)
    {
        // Wait(0) never blocks: a trigger arriving while a job runs is dropped, not queued.
        if (!_updateLock.Wait(0))
        {
            _logger.LogInformation("Remote update already in progress; ignoring duplicate trigger for job {JobId}.", command.JobId);
            return;
        }

        // The task is discarded, so the release in finally is the only thing that reopens the
        // gate, even if ExecuteUpdateAsync throws.
        _ = Task.Run(async () =>
        {
            try
            {
                await ExecuteUpdateAsync(serverUrl, hostId, hostApiToken, currentVersion, command);
            }
            finally
            {
                _updateLock.Release();
            }
        });
    }

    private async Task ExecuteUpdateAsync(
        string serverUrl,
        string hostId,
        string hostApiToken,
        string currentVersion,
        PendingUpdateCommandDto command)
    {
        // No token is ever cancelled here: once accepted, a job runs until the installer starts or
        // a failure is reported.
        var ct = CancellationToken.None;
        try
        {
            _logger.LogInformation(
                "Received admin-pushed update job {JobId}: v{From} -> v{To} ({File}).",
                command.JobId, currentVersion, command.TargetVersion, command.Filename);

            // Already on the target version: report "succeeded" without downloading anything.
            if (string.Equals(currentVersion, command.TargetVersion, StringComparison.OrdinalIgnoreCase))
            {
                await ReportAsync(serverUrl, hostId, hostApiToken, command.JobId, "succeeded",
                    currentVersion, $"Host is already running v{currentVersion}.", ct);
                return;
            }

            Directory.CreateDirectory(_updatesDir);
            // Keeps only the last path segment of the server-supplied name, e.g. "x\setup.exe"
            // becomes "setup.exe", so the installer lands inside the updates directory.
            var safeFileName = Path.GetFileName(command.Filename);
            var installerPath = Path.Combine(_updatesDir, safeFileName);

            // --- 1. Download --------------------------------------------------------------
            await ReportAsync(serverUrl, hostId, hostApiToken, command.JobId, "downloading",
                currentVersion, $"Downloading {safeFileName} ({command.SizeBytes:N0} bytes)...", ct);

            // --- 2. Verify SHA-256 on this host ------------------------------------------
            var verifiedHash = await _apiClient.DownloadVerifiedInstallerAsync(
                serverUrl, command.DownloadUrl, command.Sha256, installerPath, ct);

            // Shows the first 12 characters of the returned hash; a shorter string throws and ends
            // in the failure path.
            await ReportAsync(serverUrl, hostId, hostApiToken, command.JobId, "verifying",
                currentVersion, $"Verified SHA-256 ({verifiedHash[..12]}...).", ct);
            _logger.LogInformation("Verified installer {File} SHA-256={Hash}.", safeFileName, verifiedHash);

            // --- 3. Record intent, then hand off to the installer --------------------------
            // Write the marker BEFORE launching the installer because the installer stops and
            // restarts THIS service mid-install; anything we wanted to report afterwards would
            // race against that restart. The next service instance (see
            // ReconcilePostRestartMarkerAsync) reads this file and reports "succeeded"/"failed"
            // based on whether the version actually changed.
            var marker = new PendingUpdateMarker(
                JobId: command.JobId,
                TargetVersion: command.TargetVersion,
                PreviousVersion: currentVersion,
                StartedAt: DateTimeOffset.UtcNow.ToString("O"));
            // Written only after verification, so a failed download or hash check never leaves a
            // marker behind.
            await File.WriteAllTextAsync(_markerPath, JsonSerializer.Serialize(marker), ct);

            await ReportAsync(serverUrl, hostId, hostApiToken, command.JobId, "installing",
                currentVersion, $"Launching silent installer for v{command.TargetVersion}; service will restart shortly.", ct);

            // /SUPPRESSMSGBOXES avoids a modal dialog blocking the silent run.
            var safeVersion = string.Join("_", (command.TargetVersion ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
            var installLog = Path.Combine(_updatesDir, $"install-{safeVersion}.log");
            ProcessStartInfo startInfo;
            // MSI if either the declared type or the extension says so; anything else is run
            // directly with Inno Setup switches.
            if (string.Equals(command.InstallerType, "msi", StringComparison.OrdinalIgnoreCase) ||
                safeFileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                startInfo = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{installerPath}\" /qn /norestart /l*v \"{installLog}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
            }
            else
            {
                startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /UPGRADE=1 /LOG=\"" + installLog + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
            }

            _logger.LogInformation("Spawning silent installer: {Exe} {Args}", startInfo.FileName, startInfo.Arguments);
            // Start does not wait and the exit code is never read; the outcome comes only from
            // marker reconciliation after restart.
            using var installer = Process.Start(startInfo);
            if (installer is null)
            {
                throw new InvalidOperationException("Windows refused to start the installer process.");
            }
            // Nothing else to do here: the installer replaces the binaries and restarts this
            // service; the next start reconciles the marker written above.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Remote update job {JobId} failed.", command.JobId);
            try
            {
                // Removes the marker so the next start does not report this job again after
                // "failed" is sent below.
                if (File.Exists(_markerPath))
                {
                    File.Delete(_markerPath);
                }
            }
            catch
            {
                // best-effort cleanup only
            }

            await ReportAsync(serverUrl, hostId, hostApiToken, command.JobId, "failed",
                currentVersion, ex.Message, ct);
        }
    }

    private Task ReportAsync(
        string serverUrl,
        string hostId,
        string hostApiToken,
        string jobId,
        string status,
        string currentVersion,
        string message,
        CancellationToken ct)
    {
        return _apiClient.ReportUpdateStatusAsync(serverUrl, hostApiToken, new HostUpdateStatusRequestDto
        {
            HostId = hostId,
            JobId = jobId,
            Status = status,
            CurrentVersion = currentVersion,
            Message = message,
        }, ct);
    }

    /// <summary>
    /// Written to disk in the brief window between starting the installer and the service
    /// restarting on the new build.
    /// </summary>
    private sealed record PendingUpdateMarker(
        string JobId,
        string TargetVersion,
        string PreviousVersion,
        string StartedAt);
}
