/*
 * Creates one AliasedLogger per category name and caches it, so repeated requests for a category
 * return the same instance, and every logger shares the provider's chat simulator and progress
 * scope.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using VELTETRA.Meta;

namespace VELTETRA.Utils.Console;

public class AliasedLoggerProvider : ILoggerProvider
{
    private readonly VELTETRA.Meta.IChatSimulator _chatSimulator;
    private readonly VELTETRA.Meta.IProgressScope _progressScope;
    private readonly ConcurrentDictionary<string, AliasedLogger> _loggers = new();

    public AliasedLoggerProvider(VELTETRA.Meta.IChatSimulator chatSimulator, VELTETRA.Meta.IProgressScope progressScope)
    {
        _chatSimulator = chatSimulator;
        _progressScope = progressScope;
    }

    public ILogger CreateLogger(string categoryName)
    {
        // Under a race the factory may run more than once, but ConcurrentDictionary stores and
        // returns only one instance per name.
        return _loggers.GetOrAdd(categoryName, name => new AliasedLogger(_chatSimulator, name, this, _progressScope));
    }

    public void Dispose()
    {
        // Only empties the cache; loggers already handed out keep writing to the chat simulator.
        _loggers.Clear();
    }
}
