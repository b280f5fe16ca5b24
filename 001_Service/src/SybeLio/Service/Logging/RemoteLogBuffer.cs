/*
 * Funnels log output from per-category loggers into one shared buffer. BufferLogger filters by
 * level and formats the message, then Append builds an entry, queues Information-and-above entries
 * for upload and writes every accepted entry to the disk file. A caller takes upload batches with
 * DrainPending, and the bounded queue drops its oldest entries when nobody drains it. Tail reads
 * and writes share one lock, so a read never overlaps an append or a rotation.
 */
using Microsoft.Extensions.Logging;
using SybeLio.Core.Models;
using System.Collections.Concurrent;

namespace SybeLio.Service.Logging;

/// <summary>
/// Custom logger provider that writes each entry to:
/// 1. A diagnostics file on disk (rotated once it grows past its size limit),
/// 2. An in-memory outbound queue drained for remote upload.
/// Microsoft/System entries below Warning are dropped to keep the log and payloads small.
/// </summary>
public sealed class RemoteLogBuffer : ILoggerProvider, IDisposable
{
    /// <summary>
    /// Upload queue cap; once exceeded, Append discards the oldest queued entries until the count
    /// is back at 200.
    /// </summary>
    private const int MaxPendingEntries = 200;
    /// <summary>
    /// 2 MiB limit, checked before each append, so the file can grow past it by the last line
    /// written before it rotates.
    /// </summary>
    private const long MaxLogFileBytes = 2 * 1024 * 1024;

    private readonly string _logFilePath;
    private readonly ConcurrentQueue<HostLogEntryDto> _outbound = new();
    private readonly object _fileLock = new();

    public RemoteLogBuffer(string logFilePath)
    {
        _logFilePath = logFilePath;
        var directory = Path.GetDirectoryName(logFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public ILogger CreateLogger(string categoryName)
    {
        // Keeps the text after the last dot, e.g. "SybeLio.Service.Updates.RemoteUpdateExecutor"
        // gives "RemoteUpdateExecutor"; a trailing dot keeps the full name.
        var displayName = categoryName.LastIndexOf('.') is var dot and >= 0 && dot + 1 < categoryName.Length
            ? categoryName[(dot + 1)..]
            : categoryName;
        return new BufferLogger(this, categoryName, displayName);
    }

    public string LogFilePath => _logFilePath;

    /// <summary>
    /// Reads the whole file under the file lock and returns only its tail; a missing file or any
    /// read error yields an empty list.
    /// </summary>
    public List<string> ReadRecentFileLines(int maxLines = 180)
    {
        lock (_fileLock)
        {
            try
            {
                if (!File.Exists(_logFilePath))
                {
                    return [];
                }

                var all = File.ReadAllLines(_logFilePath);
                return all.Length <= maxLines ? [.. all] : [.. all[^maxLines..]];
            }
            catch
            {
                return [];
            }
        }
    }

    public List<HostLogEntryDto> DrainPending(int maxCount = 80)
    {
        var drained = new List<HostLogEntryDto>();
        // Stops at maxCount or when the queue empties; anything left stays queued for the next
        // call.
        while (drained.Count < maxCount && _outbound.TryDequeue(out var entry))
        {
            drained.Add(entry);
        }

        return drained;
    }

    internal void Append(LogLevel level, string fullCategory, string shortCategory, string message, Exception? exception)
    {
        if (fullCategory.StartsWith("Microsoft.", StringComparison.Ordinal) ||
            fullCategory.StartsWith("System.", StringComparison.Ordinal))
        {
            if (level < LogLevel.Warning)
            {
                return;
            }
        }

        var levelText = level switch
        {
            LogLevel.Error or LogLevel.Critical => "error",
            LogLevel.Warning => "warn",
            LogLevel.Information => "info",
            _ => "debug",
        };

        // Only the exception's type name and message are kept, not its stack trace or inner
        // exceptions.
        var detail = exception is null ? message : $"{message} | {exception.GetType().Name}: {exception.Message}";
        // Truncates to the first 1800 characters, which can cut off the exception text appended
        // above.
        if (detail.Length > 1800)
        {
            detail = detail[..1800];
        }

        var occurredAt = DateTimeOffset.UtcNow.ToString("O");
        var entry = new HostLogEntryDto
        {
            Level = levelText,
            Category = shortCategory,
            Message = detail,
            OccurredAt = occurredAt,
        };

        // Debug entries are written to disk but never queued for upload.
        if (level >= LogLevel.Information)
        {
            _outbound.Enqueue(entry);
            // Trims from the front, so the newest entries survive when the queue overflows.
            while (_outbound.Count > MaxPendingEntries)
            {
                _outbound.TryDequeue(out _);
            }
        }

        WriteToDisk(entry);
    }

    private void WriteToDisk(HostLogEntryDto entry)
    {
        lock (_fileLock)
        {
            try
            {
                // Keeps a single previous generation: an existing ".1" file is overwritten on each
                // rotation.
                if (File.Exists(_logFilePath) && new FileInfo(_logFilePath).Length > MaxLogFileBytes)
                {
                    var rotated = _logFilePath + ".1";
                    File.Move(_logFilePath, rotated, overwrite: true);
                }

                File.AppendAllText(_logFilePath, $"{entry.OccurredAt} [{entry.Level.ToUpperInvariant()}] [{entry.Category}] {entry.Message}{Environment.NewLine}");
            }
            catch
            {
                // file logging is best-effort; never throw into the logging pipeline
            }
        }
    }

    public void Dispose()
    {
        // nothing to release
    }

    private sealed class BufferLogger(RemoteLogBuffer owner, string fullCategory, string shortCategory) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) => null;

        /// <summary>
        /// SybeLio categories pass from Debug up (Trace is excluded); all other categories need
        /// Warning or higher.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
            => fullCategory.StartsWith("SybeLio.", StringComparison.Ordinal)
                ? logLevel >= LogLevel.Debug
                : logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Log repeats the IsEnabled check because callers may invoke Log without checking
            // first.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var message = formatter(state, exception);
            // A blank message is still recorded when an exception is attached, so the exception
            // details reach the buffer.
            if (string.IsNullOrWhiteSpace(message) && exception is null)
            {
                return;
            }

            owner.Append(logLevel, fullCategory, shortCategory, message, exception);
        }
    }
}
