using VELTETRA.Logging.Database;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Services;

/// <summary>
/// Interface for centralized operation logging across the process framework
/// </summary>
public interface IOperationLogger
{
    /// <summary>
    /// The unique identifier for the current operation execution
    /// </summary>
    string RunId { get; }

    /// <summary>
    /// Log an operation with structured data
    /// </summary>
    /// <param name="operation">The operation name (e.g., "StartProcess", "StopProcess")</param>
    /// <param name="message">The log message</param>
    /// <param name="level">The log level (Info, Warning, Error, Debug, Critical)</param>
    /// <param name="details">Additional operation-specific details</param>
    /// <param name="operationId">Specific operation ID for operation-level correlation</param>
    /// <param name="correlationId">Correlation ID for related operations</param>
    Task LogOperationAsync(string operation, string message, LogLevel level = LogLevel.Information, 
        object? details = null, string? operationId = null, string? correlationId = null, string? capabilityId = null);

    /// <summary>
    /// Ingest a log entry received from another local component (e.g., Manager) to persist locally and apply retention.
    /// </summary>
    Task IngestAsync(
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
        string? hostId = null);

    /// <summary>
    /// Get recent operation logs
    /// </summary>
    /// <param name="count">Maximum number of logs to retrieve</param>
    Task<LogEntry[]> GetRecentLogsAsync(int count = 100, string? source = null, string? capabilityId = null, string? hostId = null);

    /// <summary>
    /// Get logs for a specific run ID
    /// </summary>
    /// <param name="runId">The run ID to filter by</param>
    Task<LogEntry[]> GetLogsByRunIdAsync(string runId);

    /// <summary>
    /// Get logs for a specific operation
    /// </summary>
    /// <param name="operation">The operation name to filter by</param>
    /// <param name="since">Optional timestamp to filter logs since</param>
    Task<LogEntry[]> GetLogsByOperationAsync(string operation, DateTime? since = null);

    /// <summary>
    /// Get logs by correlation ID to trace related operations
    /// </summary>
    /// <param name="correlationId">The correlation ID to filter by</param>
    Task<LogEntry[]> GetLogsByCorrelationIdAsync(string correlationId);

    /// <summary>
    /// Get log count for monitoring purposes
    /// </summary>
    Task<long> GetLogCountAsync();

    /// <summary>
    /// Clean up old logs to prevent unlimited growth
    /// </summary>
    /// <param name="daysToKeep">Number of days of logs to retain</param>
    Task PurgeOldLogsAsync(int daysToKeep = 30);

    /// <summary>
    /// Force a checkpoint of buffered logs to today's database (performs daily rollover if needed).
    /// </summary>
    Task CheckpointTodayAsync();
}
