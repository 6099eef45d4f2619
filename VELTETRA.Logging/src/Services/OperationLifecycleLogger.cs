/*
 * Writes start and end records for operations through the operation logger, under the operation
 * name "OperationLifecycle", with the IDs plus the parent or the duration in the details. A record
 * is dropped when its level is below the persistence level's current value, and every record is
 * kept when no persistence level was supplied. The returned write task is discarded, so callers
 * neither wait on the write nor see its outcome.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Meta.Operations;

namespace VELTETRA.Logging.Services;

public class OperationLifecycleLogger : IOperationLifecycleLogger
{
    private readonly IOperationLogger _operationLogger;
    private readonly ILogPersistenceLevel? _persistenceLevel;

    public OperationLifecycleLogger(
        IOperationLogger operationLogger,
        ILogPersistenceLevel? persistenceLevel = null)
    {
        _operationLogger = operationLogger ?? throw new ArgumentNullException(nameof(operationLogger));
        // Optional: callers that construct OperationLifecycleLogger without a
        // persistence level get unconditional persist behaviour.
        _persistenceLevel = persistenceLevel;
    }

    /// <summary>
    /// The overloads without a level record at Debug, so their records are dropped whenever the
    /// current persistence level is above Debug.
    /// </summary>
    public void LogOperationStart(string operationId, string operationName, string? parentId = null)
        => LogOperationStart(operationId, operationName, parentId, LogLevel.Debug);

    public void LogOperationEnd(string operationId, string operationName, TimeSpan duration)
        => LogOperationEnd(operationId, operationName, duration, LogLevel.Debug);

    public void LogOperationStart(
        string operationId,
        string operationName,
        string? parentId,
        LogLevel level)
    {
        if (!ShouldPersist(level)) return;

        // Root operations and sub-operations get different message text, and ParentId still goes
        // into the details, as null for roots.
        var message = parentId is null
            ? $"Starting operation: {operationName} [Op:{operationId}]"
            : $"Starting sub-operation: {operationName} [Op:{operationId}] (Parent: {parentId})";

        _ = _operationLogger.LogOperationAsync(
            operation: "OperationLifecycle",
            message: message,
            level: level,
            details: new
            {
                OperationId = operationId,
                OperationName = operationName,
                ParentId = parentId,
                Lifecycle = "Start"
            },
            operationId: operationId,
            correlationId: null);
    }

    public void LogOperationEnd(
        string operationId,
        string operationName,
        TimeSpan duration,
        LogLevel level)
    {
        if (!ShouldPersist(level)) return;

        // F2 gives two decimals, so a 1.5 second duration shows as 1500.00ms, with the decimal
        // mark following the current culture.
        var message =
            $"Completed operation: {operationName} [Op:{operationId}] (Duration: {duration.TotalMilliseconds:F2}ms)";

        _ = _operationLogger.LogOperationAsync(
            operation: "OperationLifecycle",
            message: message,
            level: level,
            details: new
            {
                OperationId = operationId,
                OperationName = operationName,
                DurationMs = duration.TotalMilliseconds,
                Lifecycle = "End"
            },
            operationId: operationId,
            correlationId: null);
    }

    /// <summary>
    /// LogLevel values rise with severity, so with Current at Information a Debug record is dropped
    /// and a Warning is kept. Current is read on every call, so a runtime change applies at once.
    /// </summary>
    private bool ShouldPersist(LogLevel level)
        => _persistenceLevel is null || level >= _persistenceLevel.Current;
}
