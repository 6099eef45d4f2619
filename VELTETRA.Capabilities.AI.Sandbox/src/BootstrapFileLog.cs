namespace VELTETRA.Capabilities.AI.Sandbox;

using Microsoft.Extensions.Logging;

/// <summary>
/// Single-file dump of every log line the bootstrap subprocess emits, whether
/// it went through <see cref="Microsoft.Extensions.Logging.ILogger"/> (Kestrel,
/// app code) or was written directly. Both paths funnel through here so the
/// file is the user's one-stop triage artifact when the service fails to bind.
/// </summary>
public sealed class BootstrapFileLog : IDisposable
{
    private readonly string _filePath;
    private readonly object _lock = new();
    private StreamWriter? _writer;
    private bool _disposed;

    public string FilePath => _filePath;

    public BootstrapFileLog(string filePath)
    {
        _filePath = filePath;
        try
        {
            // Append — every bootstrap invocation gets a session marker so a
            // user that runs the script twice has both runs preserved.
            _writer = new StreamWriter(filePath, append: true) { AutoFlush = true };
            WriteRaw($"--- bootstrap session start (pid={Environment.ProcessId}) at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fffZ}");
        }
        catch (Exception ex)
        {
            // If we can't open the log file the whole bootstrap is suspect —
            // fall through to stderr-only behavior so the user still sees
            // something. Don't throw; the subprocess should still try to
            // complete its real job.
            Console.Error.WriteLine($"[BootstrapFileLog] Failed to open '{filePath}': {ex.Message}");
            // A null writer makes every later WriteRaw a no-op, so the instance stays usable but
            // writes nothing.
            _writer = null;
        }
    }

    /// <summary>
    /// Append a single line. Safe to call from any thread. Bypasses the
    /// <see cref="Microsoft.Extensions.Logging.ILogger"/> pipeline so we can
    /// also capture failures that happen before the host wires the provider
    /// (builder errors, static initializer crashes, etc.).
    /// </summary>
    public void Write(LogLevel level, string category, string message, Exception? exception = null)
    {
        // After Dispose or MarkSuccessAndDelete, lines are dropped here; WriteRaw also finds a
        // null writer, so a deleted file is never recreated.
        if (_disposed)
        {
            return;
        }

        // "Information" is 11 characters, the longest level name, so padding to 11 keeps the
        // category column aligned for every level.
        string line = $"{DateTime.UtcNow:HH:mm:ss.fff} [{level,-11}] {category}: {message}";
        if (exception != null)
        {
            line = line + Environment.NewLine + exception;
        }

        WriteRaw(line);
    }

    public void Info(string message) => Write(LogLevel.Information, "AI.Sandbox.Bootstrap", message);

    /// <summary>
    /// Called once the service has bound its port and printed the
    /// bootstrap-ready line. Flushes, closes, and deletes the file.
    /// </summary>
    public void MarkSuccessAndDelete()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Set before closing the writer so a later Dispose or second call returns at once
            // instead of disposing again.
            _disposed = true;

            try { _writer?.Flush(); } catch { /* best effort */ }
            try { _writer?.Dispose(); } catch { /* best effort */ }
            _writer = null;

            try
            {
                // Runs only after the writer is disposed, since an open handle can block deletion.
                // If the file was never opened, File.Delete does not throw for a missing file.
                File.Delete(_filePath);
            }
            catch (Exception ex)
            {
                // Leave the file behind — it's a useful artifact even on
                // success if deletion was blocked (ACL, AV lock, open handle
                // from a debugger, etc.).
                Console.Error.WriteLine($"[BootstrapFileLog] Failed to delete '{_filePath}': {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // Unlike MarkSuccessAndDelete, this keeps the file, so a run that never signals
            // success leaves its log on disk.
            _disposed = true;

            try { _writer?.Flush(); } catch { /* best effort */ }
            try { _writer?.Dispose(); } catch { /* best effort */ }
            _writer = null;
        }
    }

    private void WriteRaw(string line)
    {
        lock (_lock)
        {
            if (_writer == null)
            {
                return;
            }

            try
            {
                _writer.WriteLine(line);
            }
            catch (Exception ex)
            {
                // Write errors go to stderr and are not rethrown, so logging cannot fail the
                // caller.
                Console.Error.WriteLine($"[BootstrapFileLog] Write failed: {ex.Message}");
            }
        }
    }
}

/// <summary>
/// <c>ILoggerProvider</c> that routes every log event the host emits into the
/// bootstrap log file in addition to the console. Registered on the builder
/// AFTER <c>AddSimpleConsole</c> so stderr still gets the lines for live
/// terminal viewing; the file gets the same content as a durable copy.
/// </summary>
public sealed class BootstrapFileLoggerProvider : ILoggerProvider
{
    private readonly BootstrapFileLog _file;

    public BootstrapFileLoggerProvider(BootstrapFileLog file) => _file = file;

    public ILogger CreateLogger(string categoryName) => new Sink(_file, categoryName);

    public void Dispose()
    {
        // The BootstrapFileLog itself is owned by Program.Main and disposed
        // explicitly there (so we can mark success before final shutdown
        // flushes). Don't double-dispose here.
    }

    private sealed class Sink: ILogger
    {
        private readonly BootstrapFileLog _file;
        private readonly string _category;

        public Sink(BootstrapFileLog file, string category)
        {
            _file = file;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None reaches the file.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId,
            TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The exception is passed separately so Write appends its full ToString, including the
            // stack trace, below the message.
            _file.Write(logLevel, _category, formatter(state, exception), exception);
        }
    }
}
