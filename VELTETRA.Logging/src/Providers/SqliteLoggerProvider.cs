using Microsoft.Extensions.Logging;
using VELTETRA.Logging.Services;

namespace VELTETRA.Logging.Providers;

public class SqliteLoggerProvider : ILoggerProvider
{
    private readonly IOperationLogger _operationLogger;
    private readonly ILogPersistenceLevel _persistenceLevel;
    /// <summary>
    /// One logger per category name, so repeated CreateLogger calls for the same category return
    /// the same instance.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SqliteLogger> _loggers = new();

    /// <summary>
    /// Legacy ctor that pre-locks the provider to a fixed level. Kept so
    /// existing callers (and tests) keep compiling. New runtime code paths
    /// should prefer the <see cref="ILogPersistenceLevel"/> ctor below so
    /// runtime level changes flow through automatically.
    /// </summary>
    public SqliteLoggerProvider(
        IOperationLogger operationLogger,
        LogLevel minimumLevel = LogLevel.Information)
        : this(operationLogger, new StaticLogPersistenceLevel(minimumLevel))
    {
    }

    public SqliteLoggerProvider(
        IOperationLogger operationLogger,
        ILogPersistenceLevel persistenceLevel)
    {
        _operationLogger = operationLogger ?? throw new ArgumentNullException(nameof(operationLogger));
        _persistenceLevel = persistenceLevel ?? throw new ArgumentNullException(nameof(persistenceLevel));
    }

    public ILogger CreateLogger(string categoryName)
    {
        // Under a race GetOrAdd may run the factory more than once, but only one logger is stored
        // and every caller gets that one.
        return _loggers.GetOrAdd(categoryName, name => new SqliteLogger(name, _operationLogger, _persistenceLevel));
    }

    public void Dispose()
    {
        // Clearing the cache does not affect loggers already handed out. They keep their own
        // references.
        _loggers.Clear();
    }
}
