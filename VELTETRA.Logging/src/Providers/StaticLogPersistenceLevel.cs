using VELTETRA.Logging.Services;

using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Providers {
    /// <summary>Fixed-level <see cref="ILogPersistenceLevel"/> for providers built outside a
    /// container; it never changes and has no log window.
    /// Container consumers get <see cref="LogPersistenceLevel"/> instead.</summary>
    internal sealed class StaticLogPersistenceLevel : ILogPersistenceLevel {
        public StaticLogPersistenceLevel(LogLevel level) {
            Current = level;
            Baseline = level;
        }

        public LogLevel Current { get; }
        public LogLevel Baseline { get; }
        /// <summary>
        /// No revert is ever scheduled.
        /// </summary>
        public DateTime? RevertsAtUtc => null;

        /// <summary>
        /// Requests are ignored, so Current never changes and LevelChanged never fires; subscribed
        /// handlers are discarded.
        /// </summary>
        public void Set(LogLevel level, TimeSpan? revertAfter) { }
        public void Reset() { }
        public event Action<LogLevel>? LevelChanged { add { } remove { } }
    }
}
