using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Services;

/// <summary>
/// Centralized, mutable minimum log level for database persistence pipelines.
/// Supports time-limited overrides; timer automatically reverts to baseline.
/// </summary>
public interface ILogPersistenceLevel
{
    /// <summary>Current effective minimum level.</summary>
    LogLevel Current { get; }

    /// <summary>Configured baseline level (restored on timer expiry).</summary>
    LogLevel Baseline { get; }

    /// <summary>UTC revert timestamp if a timed override is active; otherwise null.</summary>
    DateTime? RevertsAtUtc { get; }

    /// <summary>
    /// Sets a new minimum level. If revertAfter is provided, timer restores baseline after TimeSpan.
    /// </summary>
    void Set(LogLevel level, TimeSpan? revertAfter);

    /// <summary>Resets to configured baseline immediately.</summary>
    void Reset();

    /// <summary>Raised when the effective level changes.</summary>
    event Action<LogLevel>? LevelChanged;
}
