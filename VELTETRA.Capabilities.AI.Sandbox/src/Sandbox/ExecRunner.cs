namespace VELTETRA.Capabilities.AI.Sandbox.Sandbox;

using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// Runs a single shell command synchronously with captured stdout/stderr,
/// a strict kill timeout, and a Kind tag telling the caller which isolation
/// mode actually applied.
///
/// sandbox-exec is the primary isolation primitive. It wraps the command in
/// a Seatbelt profile rendered by <see cref="SandboxProfile"/>,
/// which gives kernel-enforced filesystem and network scope — a compromised
/// LLM that tries to write outside Documents or phone home to an attacker's
/// SSH tunnel is denied at the OS level, not at our application layer.
///
/// When the Seatbelt renderer can't produce a profile and no legacy workspace
/// is configured, the runner refuses. The only path that bypasses the OS
/// sandbox is a legacy MAIN_OS_AI_SANDBOX_WORKSPACE set without a
/// MAIN_OS_AI_SANDBOX_FOLDER — which main_os now rejects at startup. So old
/// installs that upgrade without setting a Folder will fail loudly on
/// sandbox_exec() rather than silently losing their safety guarantee.
/// </summary>
public sealed class ExecRunner
{
    public const int DefaultTimeoutSec = 30;
    public const int MaxTimeoutSec = 300;
    /// <summary>
    /// 64 × 1024 = 65536 bytes, shared between stdout and stderr, each line counted as UTF-8 bytes
    /// plus one newline.
    /// </summary>
    public const int MaxOutputBytes = 64 * 1024;   // 64 KB combined cap

    private readonly string _workspaceDir;
    private readonly SandboxProfile _profile;
    private readonly ILogger<ExecRunner> _logger;

    public ExecRunner(string workspaceDir, SandboxProfile profile,
        ILogger<ExecRunner> logger)
    {
        _workspaceDir = workspaceDir;
        _profile = profile;
        _logger = logger;
    }

    public string SandboxKind => _profile.Kind;

    public async Task<ExecResult> RunAsync(string command, int timeoutSec, CancellationToken ct)
    {
        // Defensive: an upstream bug that passes an empty command would
        // otherwise run `bash -c ''` which returns exit=0 after reading
        // /dev/null.
        if (string.IsNullOrWhiteSpace(command))
        {
            // Exit code -1 marks a result the runner produced itself rather than a process exit
            // code.
            return new ExecResult(-1, "", "Empty command.", 0, false, false);
        }

        // Clamping examples: 0 or negative gives 30 s; 1000 gives 300 s; 45 stays 45.
        if (timeoutSec <= 0)
        {
            timeoutSec = DefaultTimeoutSec;
        }
        if (timeoutSec > MaxTimeoutSec)
        {
            timeoutSec = MaxTimeoutSec;
        }

        var psi = new ProcessStartInfo
        {
            WorkingDirectory = _workspaceDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Picking the outer executable: sandbox-exec when we have a rendered
        // profile, plain bash when we don't (only possible via the legacy
        // in-sim-workspace path). We deliberately set FileName there rather
        // than going through shell dispatch so there's no ambiguity about
        // which binary grabbed the sandbox flags.
        if (_profile.IsActive && _profile.RenderedProfile != null)
        {
            // Each ArgumentList entry reaches the process as a single argument, so the profile
            // text and the command need no quoting here.
            psi.FileName = "/usr/bin/sandbox-exec";
            psi.ArgumentList.Add("-p");
            psi.ArgumentList.Add(_profile.RenderedProfile);
            psi.ArgumentList.Add("/bin/bash");
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
        }
        else
        {
            psi.FileName = "/bin/bash";
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
        }

        // Scrub environment so LLM-triggered commands don't see the secret or
        // anything else main_os was carrying. PATH stays minimal but functional
        // for the common POSIX tools a script might use.
        psi.Environment.Clear();
        psi.Environment["PATH"] = "/usr/bin:/bin:/usr/sbin:/sbin:/usr/local/bin";
        // HOME points at the workspace, so tools that write under ~ land inside it.
        psi.Environment["HOME"] = _workspaceDir;
        psi.Environment["USER"] = Environment.UserName;
        psi.Environment["LANG"] = "en_US.UTF-8";

        using var proc = new Process { StartInfo = psi };

        // We buffer stdout and stderr separately so the caller can distinguish
        // script output from diagnostic noise — useful when the LLM runs
        // "curl ... 2>&1" vs raw curl and wants the cleaner response.
        var stdoutBuf = new StringBuilder();
        var stderrBuf = new StringBuilder();
        var truncated = false;
        // A one-element array holds the counter, because the lambdas below cannot capture a ref
        // local. The same array is the lock object.
        var combinedBytesRef = new[] { 0 };

        // Both handlers run on their own threads and share the byte budget.
        proc.OutputDataReceived += (_, e) => { lock (combinedBytesRef) Append(e.Data, stdoutBuf, combinedBytesRef, ref truncated); };
        // Both handlers take the same lock, so the shared byte count and the truncated flag are
        // never updated concurrently.
        proc.ErrorDataReceived += (_, e) => { lock (combinedBytesRef) Append(e.Data, stderrBuf, combinedBytesRef, ref truncated); };

        // The stopwatch starts before Start so a launch failure still reports elapsed time.
        var sw = Stopwatch.StartNew();
        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            // Surface as an ExecResult rather than throwing so the HTTP
            // handler doesn't have to special-case launch failures.
            _logger.LogWarning(ex, "[ExecRunner] Failed to start subprocess for command: {Command}", Truncate(command, 200));
            return new ExecResult(-1, "", $"Failed to start subprocess: {ex.Message}", sw.ElapsedMilliseconds, false, false);
        }

        // Asynchronous reading can only begin after Start; without it the data handlers never
        // fire.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        // Either the caller's token or the timeout ends the wait. The when filter below tells them
        // apart by asking the timeout source.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        bool timedOut = false;
        try
        {
            await proc.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            timedOut = true;
            // The whole tree is killed so children started by bash die with it.
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            try { await proc.WaitForExitAsync(CancellationToken.None); } catch { /* best effort */ }
        }
        catch (OperationCanceledException)
        {
            // Caller's CT fired (shutdown, user cancel) — kill and rethrow so
            // the HTTP handler unwinds. No need to distinguish from timeout
            // in the response.
            try { proc.Kill(entireProcessTree: true); } catch { /* already gone */ }
            // On caller cancellation no ExecResult is built; the exception propagates after the
            // kill.
            throw;
        }

        // Even after WaitForExitAsync returns, the async
        // OutputDataReceived handlers can still be draining. proc.WaitForExit()
        // (sync, no-args) guarantees they've all been delivered.
        try { proc.WaitForExit(); } catch { /* already exited */ }
        sw.Stop();

        // After a timeout the exit code is forced to -1, and a timeout note is appended to stderr.
        return new ExecResult(
            timedOut ? -1 : proc.ExitCode,
            stdoutBuf.ToString(),
            stderrBuf.ToString() + (timedOut ? $"\n[exec timed out after {timeoutSec}s]" : ""),
            sw.ElapsedMilliseconds,
            truncated,
            timedOut);
    }

    /// <summary>
    /// Used only to shorten commands written to the log, capping them at max characters plus an
    /// ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Appends one output line to the buffer while keeping the combined
    /// stdout/stderr total under <see cref="MaxOutputBytes"/>.
    /// </summary>
    internal static void Append(string? line, StringBuilder buf, int[] counterRef, ref bool truncated)
    {
        // Process raises a null line at end of stream; it carries no output.
        if (line == null) return;

        // Count the line the same way the caller would: UTF-8 bytes + newline.
        int lineBytes = Encoding.UTF8.GetByteCount(line) + 1;
        int remainingBudget = MaxOutputBytes - counterRef[0];
        // Once the budget is spent, every later line is dropped, but truncated is still set.
        if (remainingBudget <= 0)
        {
            truncated = true;
            return;
        }
        // Worked numbers: "héllo" is 6 UTF-8 bytes, plus 1 for the newline, so it counts as 7.
        if (lineBytes <= remainingBudget)
        {
            // Whole line fits. Append verbatim + track bytes so the next call
            // knows how much of the budget is spent.
            buf.AppendLine(line);
            counterRef[0] += lineBytes;
        }
        else
        {
            // Partial append — put as many bytes as we can, then mark truncated.
            // We cap on CHARACTERS (not bytes) when cutting into the line because
            // the line itself is a .NET string; a mid-multibyte cut is a known
            // minor artifact and not worth UTF-8-aware code on every output byte.
            int charsAvailable = Math.Min(line.Length, remainingBudget);
            // Worked numbers: with 10 bytes left, a 20-character ASCII line keeps its first 10
            // characters. Multibyte characters can push the appended bytes past the cap.
            buf.Append(line, 0, charsAvailable);
            buf.AppendLine();
            // The counter is pinned at the cap whatever was actually appended, so every later line
            // takes the early return above.
            counterRef[0] = MaxOutputBytes;
            truncated = true;
        }
    }
}
