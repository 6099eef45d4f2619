using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VELTETRA.Logging.Database;

namespace VELTETRA.Logging.Services;

/// <summary>
/// Writes go to one SQLite file per UTC day through LogDatabaseLayout, and reads merge every file.
/// Write, ingest, purge and checkpoint never let an exception escape.
/// </summary>
public class OperationLogger : IOperationLogger
{
    private readonly IConfiguration _configuration;
    private readonly LogDatabaseLayout _layout;
    private readonly string _category;
    private readonly string _runId;

    public string RunId => _runId;

    private DateTime _ensuredDate = DateTime.MinValue;
    private readonly object _ensureLock = new();

    public OperationLogger(IConfiguration configuration, string category = "VELTETRA.Core")
    {
        _configuration = configuration;
        _category = category;
        _layout = new LogDatabaseLayout(configuration);

        // One-shot, idempotent: if a legacy single-file DB is present from an
        // older install, copy its rows into today's dated DB so the running
        // context can keep that history up to date before the first
        // SaveChanges hits. No-op when no legacy file exists.
        _layout.MigrateLegacyFileIfPresent();

        // Generate a new RunId for this VELTETRA session using timestamp + process ID
        // Format: yyyyMMdd-HHmmss-PID (e.g., 20260305-143022-12345)
        var startTimestamp = DateTime.UtcNow;
        var processId = System.Diagnostics.Process.GetCurrentProcess().Id;
        _runId = $"{startTimestamp:yyyyMMdd-HHmmss}-{processId}";

        // Best-effort: ensure today's DB exists and write the session-start
        // marker. Failures here must not break startup.
        try
        {
            string file = EnsureTodayWritable();
            var startLog = new LogEntry
            {
                RunId = _runId,
                Timestamp = DateTime.UtcNow,
                Level = nameof(LogLevel.Information),
                Category = _category,
                Operation = "SystemStart",
                Message = $"VELTETRA.Core started with RunID: {_runId}",
                OperationId = Guid.NewGuid().ToString("N")[..8],
                ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id,
                MachineName = Environment.MachineName,
                Source = "core",
            };
            using var ctx = new OperationLogContext(file);
            ctx.LogEntries.Add(startLog);
            ctx.SaveChanges();
        }
        catch
        {
            // never fail startup due to logging
        }
    }

    /// <summary>
    /// Ensures today's dated DB exists and returns its absolute path. Safe
    /// to call from any background task, including right after midnight UTC
    /// rolls over.
    /// </summary>
    private string EnsureTodayWritable()
    {
        // Dates are UTC, so the first write after UTC midnight sees a new date and creates that
        // day's file once. Later calls skip the lock through the unlocked check.
        DateTime today = DateTime.UtcNow.Date;
        string path = _layout.PathForDate(today);
        if (_ensuredDate == today) return path;
        lock (_ensureLock)
        {
            if (_ensuredDate == today) return path;  // double-checked
            using var ctx = new OperationLogContext(path);
            ctx.EnsureCreated();
            _ensuredDate = today;
            return path;
        }
    }

    /// <summary>
    /// Files to query on the read path.
    /// </summary>
    private IReadOnlyList<LogDatabaseLayout.LogFile> ListReadableFiles() => _layout.ListAllFiles();

    public async Task LogOperationAsync(
        string operation,
        string message,
        LogLevel level = LogLevel.Information,
        object? details = null,
        string? operationId = null,
        string? correlationId = null,
        string? capabilityId = null)
    {
        try
        {
            // A missing operationId becomes the first 8 of the 32 hex characters of a new GUID, so
            // it is not guaranteed unique. Details are serialized by runtime type, so anonymous
            // objects keep all their properties.
            var logEntry = new LogEntry
            {
                RunId = _runId,
                Timestamp = DateTime.UtcNow,
                Level = level.ToString(),
                Category = _category,
                Operation = operation,
                Message = message,
                Details = details is null ? null : JsonSerializer.Serialize(details),
                OperationId = operationId ?? Guid.NewGuid().ToString("N")[..8],
                CorrelationId = correlationId,
                CapabilityId = capabilityId,
                ProcessId = Environment.ProcessId,
                MachineName = Environment.MachineName,
                Source = "core",
            };

            string file = EnsureTodayWritable();
            using var context = new OperationLogContext(file);
            context.LogEntries.Add(logEntry);
            await context.SaveChangesAsync();
        }
        catch (Exception)
        {
            // Swallow Errors to prevent infinite loop if DB is down
        }
    }

    public async Task IngestAsync(
        string runId,
        DateTime timestamp,
        LogLevel level,
        string category,
        string operation,
        string message,
        string? details = null,
        string? operationId = null,
        string? correlationId = null,
        string? source = null,
        string? sourceId = null,
        string? capabilityId = null,
        string? hostId = null)
    {
        try
        {
            // A blank runId, category or operation falls back to this session's RunId, this
            // logger's category and "Ingest". A default timestamp becomes now; any other is
            // converted with ToUniversalTime, which treats Unspecified kind as local time.
            var logEntry = new LogEntry
            {
                RunId = string.IsNullOrWhiteSpace(runId) ? _runId : runId,
                Timestamp = timestamp == default ? DateTime.UtcNow : timestamp.ToUniversalTime(),
                Level = level.ToString(),
                Category = string.IsNullOrWhiteSpace(category) ? _category : category,
                Operation = string.IsNullOrWhiteSpace(operation) ? "Ingest" : operation,
                Message = message ?? string.Empty,
                Details = details,
                OperationId = string.IsNullOrWhiteSpace(operationId) ? Guid.NewGuid().ToString("N")[..8] : operationId,
                CorrelationId = correlationId,
                ProcessId = Environment.ProcessId,
                MachineName = Environment.MachineName,
                Source = source,
                SourceId = sourceId,
                CapabilityId = capabilityId,
                HostId = hostId,
            };

            string file = EnsureTodayWritable();
            using var context = new OperationLogContext(file);
            context.LogEntries.Add(logEntry);
            await context.SaveChangesAsync();
        }
        catch
        {
            // never throw out of ingest - the logger MUST not break callers
        }
    }

    public async Task<LogEntry[]> GetRecentLogsAsync(
        int count = 100,
        string? source = null,
        string? capabilityId = null,
        string? hostId = null)
    {
        // Pull `count` rows from each file and merge — bounded memory even on
        // a busy day. Query order: newest first across the universe.
        var aggregate = new List<LogEntry>(count);
        // Each file contributes at most count rows, and the loop stops once count rows are
        // gathered. The result is therefore the newest only if ListAllFiles returns files newest
        // first. A count of zero returns empty, and a negative count throws from the List
        // constructor.
        foreach (var f in ListReadableFiles())
        {
            if (aggregate.Count >= count) break;
            var rows = await ReadFromFileAsync(f.Path, q =>
            {
                if (!string.IsNullOrWhiteSpace(source)) q = q.Where(e => e.Source == source);
                if (!string.IsNullOrWhiteSpace(capabilityId)) q = q.Where(e => e.CapabilityId == capabilityId);
                if (!string.IsNullOrWhiteSpace(hostId)) q = q.Where(e => e.HostId == hostId);
                return q.OrderByDescending(e => e.Timestamp).Take(count);
            });
            aggregate.AddRange(rows);
        }
        // The rows are re-sorted because they were appended file by file.
        return aggregate.OrderByDescending(e => e.Timestamp).Take(count).ToArray();
    }

    public async Task<LogEntry[]> GetLogsByRunIdAsync(string runId)
    {
        var aggregate = new List<LogEntry>();
        foreach (var f in ListReadableFiles())
        {
            var rows = await ReadFromFileAsync(f.Path, q =>
                q.Where(e => e.RunId == runId).OrderBy(e => e.Timestamp));
            aggregate.AddRange(rows);
        }
        return aggregate.OrderBy(e => e.Timestamp).ToArray();
    }

    public async Task<LogEntry[]> GetLogsByOperationAsync(string operation, DateTime? since = null)
    {
        var aggregate = new List<LogEntry>();
        // A file dated D covers D up to D+1, so with since at noon on D+1 the file for D is
        // skipped. Undated files are always read.
        foreach (var f in ListReadableFiles())
        {
            // Skip files whose date bracket is fully before `since` so we
            // don't open every historical DB just to filter nothing.
            if (since.HasValue && f.Date.HasValue && f.Date.Value.AddDays(1) <= since.Value.Date) continue;
            var rows = await ReadFromFileAsync(f.Path, q =>
            {
                var filtered = q.Where(e => e.Operation == operation);
                if (since.HasValue) filtered = filtered.Where(e => e.Timestamp >= since.Value);
                return filtered.OrderByDescending(e => e.Timestamp);
            });
            aggregate.AddRange(rows);
        }
        return aggregate.OrderByDescending(e => e.Timestamp).ToArray();
    }

    public async Task<LogEntry[]> GetLogsByCorrelationIdAsync(string correlationId)
    {
        var aggregate = new List<LogEntry>();
        foreach (var f in ListReadableFiles())
        {
            var rows = await ReadFromFileAsync(f.Path, q =>
                q.Where(e => e.CorrelationId == correlationId).OrderBy(e => e.Timestamp));
            aggregate.AddRange(rows);
        }
        return aggregate.OrderBy(e => e.Timestamp).ToArray();
    }

    public async Task<long> GetLogCountAsync()
    {
        // This method has no catch, so a file that fails to open throws to the caller, unlike the
        // reads that go through ReadFromFileAsync.
        long total = 0;
        foreach (var f in ListReadableFiles())
        {
            await using var ctx = new OperationLogContext(f.Path);
            total += ctx.LogEntries.LongCount();
        }
        return total;
    }

    public async Task PurgeOldLogsAsync(int daysToKeep = LogRetentionService.DefaultRetentionDays)
    {
        try
        {
            // With dated DB files the preferred path is to delete the whole
            // file rather than DELETE row-by-row across an ever-growing
            // single DB. Keep this method's old semantics (delete entries
            // older than `daysToKeep` days) by deleting any dated file whose
            // entire 24h bracket falls outside the cutoff window.
            DateTime cutoff = DateTime.UtcNow.Date.AddDays(-daysToKeep);
            // With daysToKeep 30 and today D, cutoff is D-30. Files dated before D-30 are deleted
            // and D-30 through D stay, 31 files in all. Zero keeps only today, and a negative
            // value also deletes today's file.
            foreach (var f in _layout.ListDatedFiles())
            {
                if (f.Date.HasValue && f.Date.Value < cutoff)
                {
                    try
                    {
                        // The main file is deleted first. If that throws, the catch skips its
                        // sidecars, and because the catch is per file, the other files are still
                        // processed.
                        File.Delete(f.Path);

                        // Also nuke the -wal/-shm sidecars so the file is actually gone.
                        foreach (var side in new[] { "-wal", "-shm" })
                        {
                            var sidePath = f.Path + side;
                            if (File.Exists(sidePath))
                            {
                                File.Delete(sidePath);
                            }
                        }
                    }
                    catch { /* best-effort */ }
                }
            }
            // This only gives the async method an await; every delete above runs synchronously.
            await Task.CompletedTask;
        }
        catch (Exception)
        {
            // Swallow
        }
    }

    /// <summary>
    /// Force-truncate today's WAL into the main DB file. Should be called
    /// periodically (every ~10 minutes from a hosted service) so a long
    /// uptime window doesn't leave a multi-MB WAL sitting on disk and so
    /// the dated DB stays internally consistent in case the host crashes.
    /// Best-effort: a stuck writer or transient lock just means we try
    /// again next tick.
    /// </summary>
    public async Task CheckpointTodayAsync()
    {
        try
        {
            string file = EnsureTodayWritable();
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = file,
            }.ToString();
            await using var conn = new SqliteConnection(cs);
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // TRUNCATE also resets the WAL to zero bytes. If another connection blocks it, SQLite
            // reports busy in the result row rather than failing, and ExecuteNonQuery discards
            // that row.
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            await cmd.ExecuteNonQueryAsync();
        }
        catch
        {
            // swallow; caller treats this as advisory.
        }
    }

    /// <summary>
    /// Open a file with a one-off context, run the query, dispose. The
    /// context is cheap to construct (no migrations, just a connection
    /// string) so this is safe to call in a tight loop.
    /// </summary>
    private static async Task<LogEntry[]> ReadFromFileAsync(
        string path,
        Func<IQueryable<LogEntry>, IQueryable<LogEntry>> build)
    {
        try
        {
            // A missing file yields no rows without an open attempt. Any other failure also yields
            // empty, so a multi-file read returns whatever it could get.
            if (!File.Exists(path)) return Array.Empty<LogEntry>();
            await using var ctx = new OperationLogContext(path);
            return build(ctx.LogEntries).ToArray();
        }
        catch
        {
            return Array.Empty<LogEntry>();
        }
    }
}
