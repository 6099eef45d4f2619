/*
 * Contract for logging paired start and end events of operations keyed by id. An optional parent
 * id supports nesting, and further overloads set the log level explicitly.
 */
using Microsoft.Extensions.Logging;

namespace VELTETRA.Meta.Operations;

public interface IOperationLifecycleLogger
{
    void LogOperationStart(string operationId, string operationName, string? parentId = null);
    void LogOperationEnd(string operationId, string operationName, TimeSpan duration);
    void LogOperationStart(string operationId, string operationName, string? parentId, LogLevel level);
    void LogOperationEnd(string operationId, string operationName, TimeSpan duration, LogLevel level);
}
