using System.Diagnostics;

using VELTETRA.Meta.Operations;

using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Operations {
    /// <summary>
    /// Provides ambient operation context using AsyncLocal storage.
    /// This enables correlation of logs across async method calls without explicit parameter passing.
    /// </summary>
    public static class OperationContext {
        /// <summary>
        /// AsyncLocal values flow into awaited and spawned async work, but a value assigned inside
        /// a callee does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<OperationContextHolder?> _operationContextHolder = new AsyncLocal<OperationContextHolder?>();

        // Injected lifecycle logger, if one has been registered. Optional: when null, the
        // start/end trace lines are skipped and nothing else changes.
        private static IOperationLifecycleLogger? _operationLifecycleLogger;

        /// <param name="logger">An implementation is expected to be registered as
        /// <see cref="IOperationLifecycleLogger"/> at container build.</param>
        public static void SetOperationLifecycleLogger(IOperationLifecycleLogger logger) {
            // A plain static shared by every async flow, so the last call wins for all scopes. A
            // scope's end line uses whatever logger is set at dispose time, not at begin.
            _operationLifecycleLogger = logger;
        }

        /// <summary>
        /// Gets the current operation ID from the ambient context.
        /// </summary>
        public static string? CurrentOperationId => _operationContextHolder.Value?.OperationId;

        /// <summary>
        /// Gets the current operation name from the ambient context.
        /// </summary>
        public static string? CurrentOperationName => _operationContextHolder.Value?.OperationName;

        /// <summary>
        /// Gets the nesting depth (0 = root operation, 1+ = nested).
        /// </summary>
        public static int CurrentDepth => _operationContextHolder.Value?.Depth ?? 0;

        /// <summary>
        /// Checks if there's an active operation context.
        /// </summary>
        public static bool HasActiveOperation => _operationContextHolder.Value != null;

        /// <summary>
        /// Holds operation context data for a single operation scope.
        /// </summary>
        public class OperationContextHolder {
            /// <summary>
            /// For nested operations this holds the full slash-separated path from the root, not
            /// only this operation's own segment.
            /// </summary>
            public string OperationId { get; init; } = string.Empty;
            public string OperationName { get; init; } = string.Empty;
            public string? ParentId { get; init; }
            public int Depth { get; init; }
            public DateTime StartTime { get; init; }
            /// <summary>
            /// Used for both the start and the end trace line of this scope.
            /// </summary>
            public LogLevel Level { get; init; } = LogLevel.Debug;
        }

        /// <summary>
        /// Creates a new operation scope that establishes a new operation context.
        /// If called within an existing operation, creates a nested operation with hierarchical ID.
        /// The operation context is automatically cleaned up when disposed.
        /// </summary>
        /// <param name="operationName">Name of the operation (e.g., "StartHotspot", "StopNetwork")</param>
        /// <returns>A disposable scope</returns>
        public static IDisposable BeginScope(string operationName) {
            return BeginScopeAtLevel(operationName, LogLevel.Debug);
        }

        /// <summary>
        /// Like <see cref="BeginScope"/>, but also emits the operation start/end trace lines
        /// at <paramref name="level"/> instead of the default DEBUG. Use a higher level to
        /// make operation lifecycle visible at the current log level.
        /// </summary>
        public static IDisposable BeginScopeAtLevel(string operationName, LogLevel level) {
            var currentContext = _operationContextHolder.Value;

            if (currentContext == null) {
                // Root operation - create new operation ID
                var operationId = GenerateOperationId();
                return CreateRootOperation(operationName, operationId, level);
            }
            else {
                // Nested operation - create hierarchical ID based on parent
                return CreateNestedOperation(operationName, currentContext, level);
            }
        }

        /// <summary>
        /// Creates a root-level operation scope (clears any existing context).
        /// Use when starting a completely new logical operation chain.
        /// </summary>
        public static IDisposable BeginRootScope(string operationName) {
            // Ignores any ambient context for the new ID and depth, yet the ambient context is
            // still saved and brought back on dispose.
            var operationId = GenerateOperationId();
            return CreateRootOperation(operationName, operationId, LogLevel.Debug);
        }

        /// <summary>
        /// Begins an operation scope that explicitly nests under the given parent context.
        /// Unlike <see cref="BeginScope"/> (which nests under whatever is ambient on the
        /// current thread), this takes the parent as a value — so work dispatched onto a
        /// fresh thread still attaches its logs to the parent operation.
        /// Passing null starts a new root operation.
        /// </summary>
        public static IDisposable BeginScopeWithParent(string operationName, OperationContextHolder? parentContext) {
            if (parentContext == null) {
                return CreateRootOperation(operationName, GenerateOperationId(), LogLevel.Debug);
            }
            // The parent sets ID and depth, but dispose restores whatever was ambient on this flow
            // at creation, not the parent.
            return CreateNestedOperation(operationName, parentContext, LogLevel.Debug);
        }

        private static IDisposable CreateRootOperation(string operationName, string operationId, LogLevel level) {
            var previousContext = _operationContextHolder.Value;
            var currentContext = new OperationContextHolder {
                OperationId = operationId,
                OperationName = operationName,
                ParentId = null,
                Depth = 0,
                StartTime = DateTime.UtcNow,
                Level = level
            };

            _operationContextHolder.Value = currentContext;
            _operationLifecycleLogger?.LogOperationStart(operationId, operationName, null, level);
            return new OperationContextScope(previousContext, currentContext);
        }

        private static IDisposable CreateNestedOperation(string operationName, OperationContextHolder parentContext, LogLevel level) {
            var operationId = GenerateOperationId();

            // For example, parent "aaaa1111" and new segment "bbbb2222" give "aaaa1111/bbbb2222";
            // each nesting level adds nine characters.
            var nestedOperationId = $"{parentContext.OperationId}/{operationId}";

            var previousContext = _operationContextHolder.Value;
            var currentContext = new OperationContextHolder {
                OperationId = nestedOperationId,
                OperationName = operationName,
                ParentId = parentContext.OperationId,
                Depth = parentContext.Depth + 1,
                StartTime = DateTime.UtcNow,
                Level = level
            };

            _operationContextHolder.Value = currentContext;
            _operationLifecycleLogger?.LogOperationStart(nestedOperationId, operationName, parentContext.OperationId, level);
            return new OperationContextScope(previousContext, currentContext);
        }

        private static string GenerateOperationId() {
            // Generate operation ID - just use short identifier for SQLite (no process context needed)
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Gets the current context holder (useful for advanced scenarios).
        /// </summary>
        public static OperationContextHolder? GetCurrentContext() {
            return _operationContextHolder.Value;
        }

        /// <summary>
        /// Gets the full hierarchical operation ID (e.g., "abc123/def456/ghi789").
        /// </summary>
        public static List<string> GetOperationHierarchy() {
            var hierarchy = new List<string>();
            var context = _operationContextHolder.Value;
            // No active operation yields an empty list rather than null.
            if (context == null) {
                return hierarchy;
            }

            // Parse the operation ID and reconstruct the hierarchy
            var parts = context.OperationId.Split('/');
            // For "a/b/c" this yields ["a", "a/b", "a/b/c"], root first.
            for (int i = 0; i < parts.Length; i++) {
                hierarchy.Add(string.Join("/", parts.Take(i + 1)));
            }
            return hierarchy;
        }

        /// <summary>
        /// Scope that manages operation context lifecycle.
        /// </summary>
        private class OperationContextScope : IDisposable {
            /// <summary>
            /// Captured at creation so dispose can put back exactly what was ambient before,
            /// including null.
            /// </summary>
            private readonly OperationContextHolder? _previousContext;
            private readonly OperationContextHolder _currentContext;
            private bool _disposed;

            public OperationContextScope(OperationContextHolder? previousContext, OperationContextHolder currentContext) {
                _previousContext = previousContext;
                _currentContext = currentContext;
            }

            /// <summary>
            /// Scopes should be disposed in reverse order of creation, in the flow that created
            /// them; disposing an outer scope first leaves the inner scope's saved context in place
            /// once the inner one is disposed.
            /// </summary>
            public void Dispose() {
                // A second Dispose neither logs another end line nor overwrites the context again.
                if (_disposed) return;
                _disposed = true;

                // Calculate duration
                var duration = DateTime.UtcNow - _currentContext.StartTime;

                // Logged before restoring, while this operation is still the ambient context.
                _operationLifecycleLogger?.LogOperationEnd(
                    _currentContext.OperationId,
                    _currentContext.OperationName,
                    duration,
                    _currentContext.Level);

                // Restore previous context (may be null for root operations)
                _operationContextHolder.Value = _previousContext;
            }
        }

        /// <summary>
        /// Clears the current operation context (use sparingly, mainly for testing).
        /// </summary>
        internal static void Clear() {
            // Active scopes log no end line here; their later Dispose still restores the context
            // each one saved.
            _operationContextHolder.Value = null;
        }

        /// <summary>
        /// Sets the current operation context (use sparingly, mainly for advanced scenarios).
        /// </summary>
        internal static void Restore(OperationContextHolder? context) {
            _operationContextHolder.Value = context;
        }
    }
}
