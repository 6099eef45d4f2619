/*
 * Provides process and HTTP helpers for the AI API tests. LocalServer listens on a free loopback
 * port, answers each request through the handler passed to it, and records the request so tests
 * can read it back later. StartAsync launches either a Python script or an executable from the
 * test output folder with a shared secret, HOME and any extra variables set, then polls /health
 * until the process answers or gives up.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VELTETRA.Tests.AIApi;

/// <summary>A tiny HTTP server on a free 127.0.0.1 port; records "METHOD path?query|bearer|body" per request.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Written by the background loop and read by tests on other threads, hence a concurrent queue.
    /// </summary>
    public ConcurrentQueue<string> Seen { get; } = new();
    public string Url { get; }

    public LocalServer(Func<string, string, (int Status, string Body)> handle)
    {
        Url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        // HttpListener prefixes must end with "/".
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The loop serves one request at a time until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var path = ctx.Request.Url!.PathAndQuery;
                Seen.Enqueue($"{ctx.Request.HttpMethod} {path}|{ctx.Request.Headers["Authorization"]}|{body}");
                // The handler receives the path including the query string, together with the body
                // text.
                var (status, reply) = handle(path, body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply));
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

internal static class AIApiTestKit
{
    /// <summary>
    /// Set as MAIN_OS_SHARED_SECRET in every started process; the SandboxClient test uses it as the
    /// matching value.
    /// </summary>
    public const string Secret = "test-shared-secret";


    /// <summary>Starts a program (an executable under the test output, or a Python script) with HOME
    /// in <paramref name="home"/> and waits until its /health answers.</summary>
    public static async Task<Process> StartAsync(string program, int port, string home, IDictionary<string, string>? env = null)
    {
        // A ".py" program runs under python3 with the script and port as arguments; any other
        // program is a path under the test output folder with the port as its only argument.
        var psi = program.EndsWith(".py")
            ? new ProcessStartInfo("python3") { ArgumentList = { program, port.ToString() } }
            : new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program)) { ArgumentList = { port.ToString() } };
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.Environment["MAIN_OS_SHARED_SECRET"] = Secret;
        psi.Environment["HOME"] = home;
        // Extra variables are applied last, so they can override HOME or the secret.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        // Empty handlers keep the redirected output being read, so a chatty child never blocks on
        // a full pipe.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        using var http = new HttpClient();
        // 100 attempts 100 ms apart give the process about ten seconds, plus request time, to
        // answer.
        for (var i = 0; i < 100; i++)
        {
            try { if ((await http.GetAsync($"http://127.0.0.1:{port}/health")).IsSuccessStatusCode) return p; }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
        // The process is killed before throwing, so a failed start does not leave a process
        // behind.
        p.Kill(true);
        throw new InvalidOperationException($"{program} did not start on {port}");
    }

    public static string RepoFile(string relative) => Path.Combine(TestSupport.RepositoryRoot, relative);
}
