/*
 * Acts as a Microsoft.Extensions.Logging sink that forwards selected log calls to the injected
 * IOperationLogger. A call passes only if its level is at or above the persistence level's current
 * value and the category starts with one of the listed prefixes. For each accepted call it works
 * out an operation name, an operation ID and an optional command ID. It then builds a small
 * details object and hands everything to LogOperationAsync. The return value of LogOperationAsync
 * is not kept here.
 */
using System.Linq;
using System.Text.RegularExpressions;
using VELTETRA.Logging.Operations;
using VELTETRA.Logging.Services;

using Microsoft.Extensions.Logging;

namespace VELTETRA.Logging.Providers {
    public class SqliteLogger : ILogger {
        private readonly string _categoryName;
        private readonly IOperationLogger _operationLogger;
        private readonly ILogPersistenceLevel _persistenceLevel;

        // Categories that are allowed through (technical logs)
        private static readonly string[] TechnicalCategories = new[] {
            "VELTETRA.",
            "VirtualCli",
            "Microsoft.AspNetCore",
            "Microsoft.EntityFrameworkCore",
            "Microsoft.Hosting",
            "System.",
            "Autofac",
        };

        public SqliteLogger(string categoryName, IOperationLogger operationLogger, ILogPersistenceLevel persistenceLevel) {
            _categoryName = categoryName;
            _operationLogger = operationLogger;
            _persistenceLevel = persistenceLevel;
        }

        /// <summary>
        /// Scopes opened through ILogger carry no data here; correlation comes from the ambient
        /// OperationContext instead.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull {
            return NullScope.Instance;
        }

        public bool IsEnabled(LogLevel logLevel) {
            // The persistence level is read on every call, so a later change to Current applies to
            // the next message. With Current at Debug, a Trace call is rejected and a Debug call
            // passes.
            return logLevel >= _persistenceLevel.Current && ShouldLogCategory();
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
            // Log checks IsEnabled again because callers may invoke Log without asking IsEnabled
            // first.
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            // A blank message is still persisted when it comes with an exception.
            if (string.IsNullOrWhiteSpace(message) && exception == null) return;

            // Extract operation name from category or custom state
            var operation = DetermineOperation(_categoryName, eventId, state);

            // Extract operation ID from current operation context
            var operationId = OperationContext.CurrentOperationId;
            // The ambient operation ID takes priority. The structured state is searched only when
            // no scope is active.
            if (string.IsNullOrEmpty(operationId)) {
                // Try to extract from state
                if (state is IEnumerable<KeyValuePair<string, object?>> kvps) {
                    // The key match ignores case. When no key matches, FirstOrDefault yields a
                    // pair whose Value is null, which leaves operationId unchanged.
                    var opIdKvp = kvps.FirstOrDefault(kvp => kvp.Key.Equals("OperationId", StringComparison.OrdinalIgnoreCase));
                    if (opIdKvp.Value != null) {
                        operationId = opIdKvp.Value.ToString();
                    }
                }
            }

            // Extract Cmd ID from message if present (format: [Cmd:abc123ef])
            string? capabilityId = null;
            if (!string.IsNullOrEmpty(message)) {
                // Only the first match counts, and it needs exactly eight lowercase hex digits.
                // "[Cmd:abc123ef]" yields "abc123ef", but "[Cmd:ABC123EF]" does not match.
                var cmdMatch = Regex.Match(message, @"\[Cmd:([a-f0-9]{8})\]");
                if (cmdMatch.Success) {
                    capabilityId = cmdMatch.Groups[1].Value;
                }
            }

            // Store the log message and exception details only — never the entire CLR exception
            // object graph, which may reference container or database context internals.
            object logData = exception == null
                ? new { EventId = eventId.Id, EventName = eventId.Name, Category = _categoryName }
                : new {
                    EventId = eventId.Id,
                    EventName = eventId.Name,
                    Category = _categoryName,
                    ExceptionType = exception.GetType().Name,
                    ExceptionMessage = exception.Message,
                    StackTrace = exception.StackTrace
                };

            // The details object holds only event data, the category and, on error, the
            // exception's type name, message and stack trace.
            _operationLogger.LogOperationAsync(
                operation: operation,
                message: message,
                level: logLevel,
                details: logData,
                operationId: operationId,
                capabilityId: capabilityId
            );
        }

        private bool ShouldLogCategory() {
            // Only log technical/system categories
            foreach (var technicalCategory in TechnicalCategories) {
                // The prefix match ignores case, so "veltetra.x" passes. A category matching no
                // prefix, such as "Microsoft.Extensions.Http", is never persisted at any level.
                if (_categoryName.StartsWith(technicalCategory, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The checks run in a fixed order and the first hit wins. The Contains checks are
        /// case-sensitive.
        /// </summary>
        private string DetermineOperation(string categoryName, EventId eventId, object state) {
            // Map common Microsoft categories to friendlier operation names
            if (categoryName.StartsWith("Microsoft.AspNetCore")) {
                // "Hosting" is tested before "Server", so
                // "Microsoft.AspNetCore.Hosting.Diagnostics" maps to "ASP.NET Hosting".
                // "Microsoft.AspNetCore.Server.Kestrel" maps to "ASP.NET Server".
                if (categoryName.Contains("Hosting") || categoryName.Contains("HostFiltering")) {
                    return "ASP.NET Hosting";
                }
                if (categoryName.Contains("Routing")) {
                    return "ASP.NET Routing";
                }
                if (categoryName.Contains("Mvc") || categoryName.Contains("RazorPages")) {
                    return "ASP.NET MVC";
                }
                if (categoryName.Contains("Server") || categoryName.Contains("Kestrel")) {
                    return "ASP.NET Server";
                }
                if (categoryName.Contains("StaticFiles")) {
                    return "ASP.NET StaticFiles";
                }
                if (categoryName.Contains("Authentication") || categoryName.Contains("Authorization")) {
                    return "ASP.NET Security";
                }
                return "ASP.NET Core";
            }

            // This check is reachable because "Microsoft.Hosting" does not start with
            // "Microsoft.AspNetCore".
            if (categoryName.StartsWith("Microsoft.Hosting.Lifetime")) {
                return "ASP.NET Lifecycle";
            }

            // Use the EventId name when it carries a real operation name, unless the
            // category falls within the Microsoft namespace tree.
            if (!string.IsNullOrEmpty(eventId.Name) && !categoryName.StartsWith("Microsoft.")) {
                // This runs before the keyword mapping below, so a WiFi category that logs a named
                // event gets the event name rather than "WiFiOperation".
                return eventId.Name;
            }

            // For VELTETRA categories, extract meaningful operation names
            if (categoryName.Contains("WiFi") || categoryName.Contains("Wifi")) {
                return "WiFiOperation";
            }
            if (categoryName.Contains("Hotspot")) {
                // Earlier checks shadow later ones: a category containing both "Hotspot" and
                // "Network" yields "HotspotOperation".
                return "HotspotOperation";
            }
            if (categoryName.Contains("Network")) {
                return "NetworkOperation";
            }
            if (categoryName.Contains("Device")) {
                return "DeviceOperation";
            }
            if (categoryName.Contains("VirtualCli")) {
                return "CommandExecution";
            }
            if (categoryName.StartsWith("Microsoft.EntityFrameworkCore")) {
                // Entity Framework Core categories always land here because Microsoft categories
                // skip the event-name step.
                return "Database";
            }
            if (categoryName.Contains("Monitor")) {
                return "Monitoring";
            }

            // Check if state contains operation info (e.g., "[HotspotOperation]")
            if (state?.ToString()?.Contains("[") == true) {
                // For example, a state of "[HotspotOperation] started" yields "HotspotOperation".
                var stateStr = state.ToString()!;
                var bracketStart = stateStr.IndexOf('[');
                // The search for ']' starts at the first '['. In "a]b[c" it finds nothing, and the
                // method falls through to the category name.
                var bracketEnd = stateStr.IndexOf(']', bracketStart);
                if (bracketStart >= 0 && bracketEnd > bracketStart) {
                    return stateStr.Substring(bracketStart + 1, bracketEnd - bracketStart - 1);
                }
            }

            // Fallback: use the category name's last part as operation
            var lastDot = categoryName.LastIndexOf('.');
            if (lastDot >= 0) {
                // For example, "VELTETRA.Services.Foo" gives "Foo". A name ending in '.' gives an
                // empty string.
                return categoryName.Substring(lastDot + 1);
            }

            // A category name without any dot is used whole.
            return categoryName;
        }
    }
}
