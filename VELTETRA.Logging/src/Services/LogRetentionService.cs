using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Services;

/// <summary>
/// Background sweep that periodically calls
/// <see cref="IOperationLogger.PurgeOldLogsAsync(int)"/> using the
/// configurable dated-file retention window (default 30 days).
///
/// Runs once at startup and then every interval (default ten minutes).
/// Each run:
///   1. Checkpoints today's WAL so the freshest writes are durable on disk.
///   2. Deletes dated DB files (and their -wal/-shm sidecars) older than
///      the configured retention window.
///
/// The retention window is read from the retention-days provider on every
/// tick, so changes take effect on the next sweep without a restart.
///
/// Designed so a failure in one sweep never tears down the others — the
/// service catches its own exceptions, logs a warning, and gets out of the
/// way until the next tick.
/// </summary>
public sealed class LogRetentionService : IHostedService, IDisposable
{
    public const int DefaultRetentionDays = LogRotationSettings.DefaultRetentionDays;
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(10);

    private readonly IOperationLogger _operationLogger;
    private readonly ILogger<LogRetentionService> _logger;
    private readonly TimeSpan _interval;
    private readonly Func<int> _retentionDaysProvider;
    private Timer? _timer;
    private int _running;

    public LogRetentionService(
        IOperationLogger operationLogger,
        ILogger<LogRetentionService> logger,
        Func<int>? retentionDaysProvider = null,
        TimeSpan? interval = null)
    {
        _operationLogger = operationLogger;
        _logger = logger;
        _retentionDaysProvider = retentionDaysProvider ?? (() => DefaultRetentionDays);
        _interval = interval ?? DefaultInterval;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A zero due time runs the first sweep immediately at startup. Later sweeps follow every
        // _interval.
        _timer = new Timer(OnTick, state: null, dueTime: TimeSpan.Zero, period: _interval);
        _logger.LogInformation(
            "[LogRetention] Started. Interval={Interval}, defaultRetentionDays={Days}.",
            _interval, _retentionDaysProvider());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // This stops further ticks without disposing the timer. A sweep already running on the
        // thread pool is neither awaited nor cancelled.
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _logger.LogDebug("[LogRetention] Stopped.");
        return Task.CompletedTask;
    }

    private void OnTick(object? state)
    {
        // Skip overlapping ticks — if the previous sweep is still in flight
        // (e.g. checkpointing a busy WAL), let it finish rather than racing it.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;

        // The sweep runs on the thread pool, so the timer callback returns at once. _running stays
        // 1 until the finally below resets it.
        _ = Task.Run(async () =>
        {
            try
            {
                // The checkpoint runs first so today's WAL reaches disk before old files are
                // deleted. If the checkpoint throws, the purge is skipped for this tick.
                await _operationLogger.CheckpointTodayAsync();
                int days = SafeGetRetentionDays();
                await _operationLogger.PurgeOldLogsAsync(days);
                if (_logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug("[LogRetention] Sweep complete (retentionDays={Days}).", days);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[LogRetention] Sweep failed; will retry next tick.");
            }
            finally
            {
                // The flag is reset in finally so a failed sweep never blocks later ticks.
                Interlocked.Exchange(ref _running, 0);
            }
        });
    }

    private int SafeGetRetentionDays()
    {
        try
        {
            int days = _retentionDaysProvider();
            // Values below 1 become 1; for example, 0 or -5 keeps one day. There is no upper cap
            // here.
            return days < 1 ? 1 : days;
        }
        catch
        {
            // A throwing provider falls back to the default window instead of failing the sweep.
            return DefaultRetentionDays;
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
