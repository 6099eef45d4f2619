/*
 * Starts the sandbox daemon. It resolves the workspace, opens a bootstrap log beside it, and
 * builds a web host that listens only on the loopback address. It then wires four runners to HTTP
 * routes behind an inbound auth middleware. The bootstrap log receives everything written through
 * logging until the server is listening, and is then marked successful and deleted. A startup
 * exception instead leaves the log behind with a critical entry, and the process exits with 1.
 */
namespace VELTETRA.Capabilities.AI.Sandbox;

using VELTETRA.Capabilities.AI.Sandbox.Sandbox;

/// <summary>
/// Sandbox daemon: serves exec, outbound HTTP and workspace file I/O to the
/// AI API on 127.0.0.1. Usage: VELTETRA.Capabilities.AI.Sandbox [port]
/// (else VELTETRA_SANDBOX_PORT, else 8882).
/// </summary>
public static class Program
{
    private const string BootstrapCategory = "AI.Sandbox.Bootstrap";

    public static async Task<int> Main(string[] args)
    {
        var workspaceDir = Workspace.ResolveDefaultPath();
        // The workspace's parent directory holds the bootstrap log, so it is created first, before
        // any later step can fail.
        var agentDir = Path.GetDirectoryName(workspaceDir)!;
        Directory.CreateDirectory(agentDir);
        var bootLog = new BootstrapFileLog(Path.Combine(agentDir, "sandbox-bootstrap.log"));
        try
        {
            // The ?? binds tighter than the conditional, so a first argument wins, else the
            // environment variable, else 8882. The value is not parsed here, so a bad port only
            // fails when the host binds.
            var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("VELTETRA_SANDBOX_PORT") ?? "8882";
            bootLog.Info($"Starting on port {port}, workspace {workspaceDir}");

            var builder = WebApplication.CreateBuilder();
            builder.Logging.AddSimpleConsole();
            builder.Logging.AddProvider(new BootstrapFileLoggerProvider(bootLog));
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            await using var app = builder.Build();

            Workspace.EnsureExists(workspaceDir);
            // The runners are built by hand rather than registered in DI, so they take loggers
            // from the built app's factory, which includes the bootstrap file provider.
            var loggers = app.Services.GetRequiredService<ILoggerFactory>();
            var profile = new SandboxProfile(workspaceDir, loggers.CreateLogger<SandboxProfile>());
            var exec = new ExecRunner(workspaceDir, profile, loggers.CreateLogger<ExecRunner>());
            var http = new HttpRunner(loggers.CreateLogger<HttpRunner>());
            var files = new WorkspaceRunner(workspaceDir, loggers.CreateLogger<WorkspaceRunner>());

            app.UseMiddleware<InboundAuthMiddleware>(Environment.GetEnvironmentVariable("MAIN_OS_SHARED_SECRET") ?? "");

            app.MapGet("/health", () => new { status = "ok", sandboxKind = exec.SandboxKind });
            // A missing timeout reaches the runner as 0.
            app.MapPost("/exec", (ExecRequest r, CancellationToken ct) => exec.RunAsync(r.Command, r.TimeoutSec ?? 0, ct));
            app.MapPost("/http", (HttpCallRequest r, CancellationToken ct) =>
                http.RunAsync(r.Method, r.Url, r.Headers, r.Body, r.TimeoutSec ?? 0, ct));
            app.MapGet("/workspace", () => files.List());
            // The {**path} catch-all keeps slashes, so a nested path such as a/b/c.txt arrives as
            // one string.
            app.MapGet("/workspace/{**path}", (string path) => files.ReadAsync(path));
            app.MapPut("/workspace/{**path}", (string path, WriteRequest r) => files.WriteAsync(path, r.Content, r.Append));
            app.MapDelete("/workspace/{**path}", async (string path) => new { deleted = await files.DeleteAsync(path) });

            await app.StartAsync();
            Console.WriteLine($"[AI.Sandbox] bootstrap-ready: listening on http://127.0.0.1:{port} (sandbox={exec.SandboxKind})");
            // This is reached only after StartAsync has returned, so the log file survives any
            // failure to build or bind.
            bootLog.MarkSuccessAndDelete();
            await app.WaitForShutdownAsync();
            return 0;
        }
        catch (Exception ex)
        {
            bootLog.Write(LogLevel.Critical, BootstrapCategory, "Sandbox failed to start", ex);
            Console.Error.WriteLine($"[AI.Sandbox] failed to start: {ex.Message}");
            return 1;
        }
        finally
        {
            bootLog.Dispose();
        }
    }

    private sealed record ExecRequest(string Command, int? TimeoutSec);

    private sealed record HttpCallRequest(string Method, string Url, Dictionary<string, string>? Headers, string? Body, int? TimeoutSec);

    private sealed record WriteRequest(string Content, bool Append);
}
