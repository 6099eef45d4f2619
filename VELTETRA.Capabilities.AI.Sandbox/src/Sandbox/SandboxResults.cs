/*
 * Immutable records that the sandbox runners return and the HTTP routes serialize. They cover exec
 * output with exit code and timing, an HTTP call's status, body and headers, and workspace read,
 * write and list outcomes, with nullable error fields.
 */
namespace VELTETRA.Capabilities.AI.Sandbox.Sandbox;

// Results the runners hand back; the HTTP surface returns them as JSON.

public sealed record ExecResult(int ExitCode, string Stdout, string Stderr, long DurationMs, bool Truncated, bool TimedOut);

public sealed record HttpRunnerResult(int Status, string Body, Dictionary<string, string> Headers, long DurationMs, bool Truncated, string? Error = null);

public sealed record WorkspaceReadResult(string? Content, long Size, string? Error);

public sealed record WorkspaceWriteResult(long Size, string? Error);

public sealed record WorkspaceListResult(List<WorkspaceEntry> Entries, string Root);

public sealed record WorkspaceEntry(string Path, bool IsDir, long Size, long ModifiedUnix);
