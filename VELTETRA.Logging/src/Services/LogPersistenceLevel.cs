/*
 * Holds a log level that starts at a fixed baseline and can be changed by Set, optionally
 * reverting to the baseline after a delay through a one-shot timer. Every read and write of the
 * level, the revert deadline and the timer happens under one lock. LevelChanged is raised after
 * the lock is released, and only when the stored level actually changes. Reset and Dispose both
 * cancel any pending revert.
 */
using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Services;

public sealed class LogPersistenceLevel : ILogPersistenceLevel, IDisposable
{
    private readonly object _lock = new();
    private LogLevel _current;
    private DateTime? _revertsAtUtc;
    private Timer? _revertTimer;

    public LogPersistenceLevel(LogLevel baseline = LogLevel.Debug)
    {
        Baseline = baseline;
        _current = baseline;
    }

    public LogLevel Current
    {
        get
        {
            lock (_lock) return _current;
        }
    }

    public LogLevel Baseline { get; }

    public DateTime? RevertsAtUtc
    {
        get
        {
            lock (_lock) return _revertsAtUtc;
        }
    }

    public event Action<LogLevel>? LevelChanged;

    public void Set(LogLevel level, TimeSpan? revertAfter)
    {
        bool changed;
        lock (_lock)
        {
            // Computed before the overwrite, so setting the same level again still restarts or
            // clears the revert timer but raises no event.
            changed = _current != level;
            _current = level;
            CancelTimerLocked();

            // A revert is armed only for a positive delay and a non-baseline level; with baseline
            // Debug, Set(Trace, 5 min) reverts after five minutes, while Set(Debug, 5 min) just
            // clears any deadline.
            if (revertAfter is { } delay && delay > TimeSpan.Zero && level != Baseline)
            {
                _revertsAtUtc = DateTime.UtcNow.Add(delay);
                Timer? self = null;
                self = new Timer(_ =>
                {
                    // A callback already queued when Set replaced this timer must not revert the newer level.
                    try { lock (_lock) { if (_revertTimer == self) Reset(); } }
                    finally { self?.Dispose(); }
                }, state: null, dueTime: delay, period: Timeout.InfiniteTimeSpan);
                _revertTimer = self;
            }
            else
            {
                _revertsAtUtc = null;
            }
        }

        if (changed) LevelChanged?.Invoke(level);
    }

    public void Reset()
    {
        bool changed;
        lock (_lock)
        {
            // Resetting while already at the baseline still clears the deadline and timer but
            // raises no event.
            changed = _current != Baseline;
            _current = Baseline;
            _revertsAtUtc = null;
            CancelTimerLocked();
        }

        if (changed) LevelChanged?.Invoke(Baseline);
    }

    private void CancelTimerLocked()
    {
        // Caller already holds _lock.
        _revertTimer?.Dispose();
        _revertTimer = null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            CancelTimerLocked();
        }
    }
}
