/*
 * Turns logging calls into chat simulator messages, each tagged with the local time and a short
 * alias worked out once per logger from its category name. The alias comes from a fixed prefix
 * table for framework categories, then from a resolvable type's LogAliasAttribute or its
 * spaced-out name, and last from the final dotted segment. Log drops a message when the simulator
 * disables its level, when the formatted text is blank, or when it is Information or lower while
 * the shared progress scope is active. Errors and warnings go to SystemSays with a prefix, Trace
 * and Debug to SubsystemSays, and Information to SystemSays. Scopes are accepted but not tracked.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Text.RegularExpressions;
using VELTETRA.Meta;

namespace VELTETRA.Utils.Console;

public class AliasedLogger : ILogger
{
    private readonly VELTETRA.Meta.IChatSimulator _chatSimulator;
    private readonly string _categoryName;
    private readonly string _alias;
    private readonly AliasedLoggerProvider _provider;
    /// <summary>
    /// Shared with the provider and every logger it creates, so activating the scope silences
    /// Information and lower in all of them at once.
    /// </summary>
    private readonly IProgressScope _progressScope;

    public AliasedLogger(VELTETRA.Meta.IChatSimulator chatSimulator, string categoryName, AliasedLoggerProvider provider, IProgressScope progressScope)
    {
        _chatSimulator = chatSimulator;
        _categoryName = categoryName;
        // Worked out once here, so every Log call reuses the same alias string.
        _alias = DetermineAlias(categoryName);
        _provider = provider;
        _progressScope = progressScope;
    }

    /// <summary>
    /// Order matters: the specific Microsoft.AspNetCore sub-prefixes are tested before the bare
    /// Microsoft.AspNetCore prefix, so "Microsoft.AspNetCore.Routing.EndpointMiddleware" yields
    /// "Routing" and not "ASP.NET".
    /// </summary>
    private string DetermineAlias(string categoryName)
    {
        if (categoryName == "VELTETRA.Application") return "Application";
        if (categoryName.StartsWith("Microsoft.AspNetCore.Hosting")) return "ASP.NET Host";
        if (categoryName.StartsWith("Microsoft.AspNetCore.Server.Kestrel")) return "Kestrel";
        if (categoryName.StartsWith("Microsoft.AspNetCore.HttpsPolicy")) return "HTTPS Policy";
        if (categoryName.StartsWith("Microsoft.AspNetCore.Routing")) return "Routing";
        if (categoryName.StartsWith("Microsoft.AspNetCore.Mvc")) return "MVC";
        if (categoryName.StartsWith("Microsoft.AspNetCore.StaticFiles")) return "Static Files";
        if (categoryName.StartsWith("Microsoft.AspNetCore")) return "ASP.NET";
        if (categoryName.StartsWith("Microsoft.EntityFrameworkCore")) return "EF Core";
        if (categoryName.StartsWith("Microsoft.Hosting.Lifetime")) return "Lifetime";
        if (categoryName.StartsWith("Microsoft.Extensions.Hosting")) return "Host";
        if (categoryName.StartsWith("System.Net.Http")) return "HTTP Client";

        // Fallback for our own types
        try
        {
            // Type.GetType with a name that is not assembly-qualified only searches the calling
            // assembly and the core library, so types from other assemblies fall through to the
            // last-segment fallback.
            var type = Type.GetType(categoryName);
            if (type != null)
            {
                var attribute = type.GetCustomAttribute<LogAliasAttribute>();
                // An explicit LogAliasAttribute wins over any alias derived from the type name.
                if (attribute != null) return attribute.Alias;

                // Use simple name as alias
                // e.g. GenerateAppSanitySolution -> "Generate App Sanity"
                var name = type.Name;
                // Remove suffixes
                if (name.EndsWith("Controller")) name = name[..^10];
                else if (name.EndsWith("Service")) name = name[..^7];
                else if (name.EndsWith("Solution")) name = name[..^8];
                else if (name.EndsWith("Provider")) name = name[..^8];
                else if (name.EndsWith("Executor")) name = name[..^8];
                else if (name.EndsWith("Monitor")) name = name[..^7];

                // Insert spaces
                return Regex.Replace(name, "([A-Z])", " $1").Trim();
            }
        }
        catch { }

        // Second fallback: last segment of category name
        var parts = categoryName.Split('.');
        // Example: "VELTETRA.Foo.Bar" gives "Bar"; a name with no dots is returned unchanged.
        return parts.Length > 0 ? parts[^1] : categoryName;

    }

    /// <summary>
    /// Scope state is dropped, and disposing the returned object does nothing.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) => new NoOpDisposable();

    public bool IsEnabled(LogLevel logLevel) => _chatSimulator.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // Checked before calling the formatter, so disabled levels cost no formatting work.
        if (!IsEnabled(logLevel)) return;

        var message = formatter(state, exception);
        if (string.IsNullOrWhiteSpace(message)) return;

        // Filter out trace/debug/information logs if progress scope is active
        if (_progressScope.IsActive && logLevel <= LogLevel.Information)
        {
            return;
        }

        // Month-day and 24-hour time with no year, in local time.
        var timeCaption = DateTime.Now.ToString("MM-dd: HH:mm:ss");

        string sender = $"[{timeCaption}] [{_alias}] {message}";

        // Both switches send Error and Critical, Warning, Information, Trace and Debug to the same
        // channels; they differ only in which default catches a level not listed, SystemSays here
        // and SubsystemSays below.
        if (_categoryName.StartsWith("Microsoft.") || _categoryName.StartsWith("System."))
        {
            switch (logLevel)
            {
                case LogLevel.Error:
                case LogLevel.Critical:
                    _chatSimulator.SystemSays($"ERROR: {sender}");
                    break;
                case LogLevel.Warning:
                    _chatSimulator.SystemSays($"WARNING: {sender}");
                    break;
                case LogLevel.Trace:
                case LogLevel.Debug:
                    // Subsystem for internal frame/engine/noise
                    _chatSimulator.SubsystemSays($"{sender}");
                    break;
                default:
                    _chatSimulator.SystemSays($"{sender}");
                    break;
            }
        }
        else
        {
            switch (logLevel)
            {
                case LogLevel.Error:
                case LogLevel.Critical:
                    _chatSimulator.SystemSays($"ERROR: {sender}");
                    break;
                case LogLevel.Warning:
                    _chatSimulator.SystemSays($"WARNING: {sender}");
                    break;
                case LogLevel.Information:
                    // Information -> System (for significant internal events)
                    _chatSimulator.SystemSays($"{sender}");
                    break;
                default:
                    // Debug/Trace -> Subsystem (for internal noise)
                    _chatSimulator.SubsystemSays($"{sender}");
                    break;
            }
        }

    }

    /// <summary>
    /// Returned by BeginScope so callers can wrap code in a using block.
    /// </summary>
    private class NoOpDisposable : IDisposable
    {
        public void Dispose() { }
    }
}
