/*
 * Keeps ingest batches in a SQLite table so they persist until delivered. Enqueue serializes a
 * batch to JSON under a key built from host, boot and sequence, then caps the table at 5000 rows.
 * A sender reads the oldest rows with PeekPending and reports each with MarkDelivered, which
 * deletes the row, or MarkFailed, which counts an attempt. Every public method takes the same lock
 * and opens its own short-lived connection, so calls on one instance run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SybeLio.Core.Models;

namespace SybeLio.Core.Storage;

/// <summary>
/// Id is the table's autoincrement key and is what MarkDelivered and MarkFailed take.
/// </summary>
public sealed record QueuedBatchRecord(long Id, string EventId, string PayloadJson, int Attempts);

/// <summary>
/// Persistent outbound queue for ingest batches when the server is unreachable.
/// </summary>
public sealed class LocalBatchQueue : IDisposable
{
    private const int MaxQueuedBatches = 5000;
    private readonly string _connectionString;
    private readonly object _sync = new();

    public LocalBatchQueue(string dbPath)
    {
        // A bare file name gives an empty directory, so nothing is created and the file opens
        // relative to the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();

        Initialize();
    }

    private void Initialize()
    {
        lock (_sync)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // WAL journal mode is stored in the database file, so setting it once here carries
            // over to the connections Open creates later.
            cmd.CommandText = """
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                CREATE TABLE IF NOT EXISTS pending_batch (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    event_id TEXT NOT NULL UNIQUE,
                    payload_json TEXT NOT NULL,
                    attempts INTEGER NOT NULL DEFAULT 0,
                    last_error TEXT,
                    created_at TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS pending_batch_id_idx ON pending_batch(id ASC);
                """;
            cmd.ExecuteNonQuery();
        }
    }

    public void Enqueue(WindowsIngestBatchDto batch)
    {
        // For example, HostId h1, BootId b and BatchSequence 7 give h1:b:7, so enqueueing the same
        // batch again yields the same key.
        var eventId = $"{batch.HostId}:{batch.BootId}:{batch.BatchSequence}";
        var json    = JsonSerializer.Serialize(batch);
        var now     = DateTimeOffset.UtcNow.ToString("O");

        lock (_sync)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            // OR IGNORE with the UNIQUE event_id means a duplicate key leaves the existing row,
            // with its payload and attempt count, unchanged.
            cmd.CommandText = """
                INSERT OR IGNORE INTO pending_batch (event_id, payload_json, attempts, created_at)
                VALUES ($eventId, $payloadJson, 0, $createdAt);
                """;
            cmd.Parameters.AddWithValue("$eventId",    eventId);
            cmd.Parameters.AddWithValue("$payloadJson", json);
            cmd.Parameters.AddWithValue("$createdAt",  now);
            cmd.ExecuteNonQuery();

            // Trim old records to keep DB size bounded
            using var trim = conn.CreateCommand();
            // With 5001 rows, the subquery keeps the 5000 highest ids and deletes the single
            // lowest one, even if it was never delivered.
            trim.CommandText = """
                DELETE FROM pending_batch
                WHERE id NOT IN (
                    SELECT id FROM pending_batch ORDER BY id DESC LIMIT $limit
                );
                """;
            trim.Parameters.AddWithValue("$limit", MaxQueuedBatches);
            trim.ExecuteNonQuery();
        }
    }

    public List<QueuedBatchRecord> PeekPending(int maxCount = 20)
    {
        lock (_sync)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            // Rows stay in the table, so the same oldest rows come back on every call until they
            // are deleted. In SQLite, a negative limit returns all rows.
            cmd.CommandText = """
                SELECT id, event_id, payload_json, attempts
                FROM pending_batch
                ORDER BY id ASC
                LIMIT $limit;
                """;
            cmd.Parameters.AddWithValue("$limit", maxCount);

            var result = new List<QueuedBatchRecord>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new QueuedBatchRecord(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3)));
            }
            return result;
        }
    }

    public void MarkDelivered(long id)
    {
        lock (_sync)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM pending_batch WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
    }

    public void MarkFailed(long id, string errorMessage)
    {
        lock (_sync)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE pending_batch
                SET attempts = attempts + 1, last_error = $err
                WHERE id = $id;
                """;
            cmd.Parameters.AddWithValue("$id",  id);
            // A 750-character message is stored as its first 500 characters. Nothing here removes
            // a row by its attempt count; only MarkDelivered or the trim in Enqueue delete rows.
            cmd.Parameters.AddWithValue("$err", errorMessage.Length > 500
                ? errorMessage[..500] : errorMessage);
            cmd.ExecuteNonQuery();
        }
    }

    public int Count()
    {
        lock (_sync)
        {
            using var conn = Open();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM pending_batch;";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    private SqliteConnection Open()
    {
        // Each call gets a fresh connection, which the caller disposes with using.
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// ClearAllPools empties every SQLite connection pool in the process, not only this queue's. No
    /// connection outlives a call here, so there is nothing else to close.
    /// </summary>
    public void Dispose() => SqliteConnection.ClearAllPools();
}
