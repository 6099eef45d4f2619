/*
 * Tests the AI sandbox program as a separate process over its HTTP API. SandboxProcess is a class
 * fixture: it launches the built executable once for all tests in the class, polls /health until
 * the process answers, and on disposal kills it and removes its temp HOME. Requests go through
 * SendAsync, which adds the shared secret header unless told otherwise, and CallAsync parses the
 * JSON body whatever the status code. The tests cover shell exec with timeouts, workspace file
 * access including escapes through symlinks, header auth, outbound HTTP forwarding, and the
 * bootstrap log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace VELTETRA.Tests.Sandbox;

/// <summary>
/// Runs the built sandbox executable (copied to capabilities/ai-sandbox/) on a free
/// 127.0.0.1 port, with HOME in a temp dir so the workspace belongs to the tests.
/// </summary>
public sealed class SandboxProcess : IAsyncLifetime
{
    /// <summary>
    /// Given to the process as MAIN_OS_SHARED_SECRET and sent by default in X-Sandbox-Auth.
    /// </summary>
    public const string Secret = "test-shared-secret";

    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before any test uses the fixture.
    /// </summary>
    private Process _proc = null!;

    public string Home { get; } = Directory.CreateTempSubdirectory("veltetra-sandbox-").FullName;
    /// <summary>
    /// The sandbox keeps its files under HOME/.veltetra/agents/personal, so moving HOME moves them
    /// into the test's temp dir.
    /// </summary>
    public string AgentDir => Path.Combine(Home, ".veltetra", "agents", "personal");
    public string Workspace => Path.Combine(AgentDir, "workspace");
    public int Port { get; } = TestSupport.FreePort();
    public HttpClient Http { get; } = new();


    /// <summary>
    /// Static so the bootstrap test can launch a second process with its own HOME on the same port.
    /// Both streams are redirected and read asynchronously, so the child never blocks on a full
    /// pipe.
    /// </summary>
    public static Process Start(string home, int port)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "capabilities", "ai-sandbox", "VELTETRA.Capabilities.AI.Sandbox");
        var psi = new ProcessStartInfo(exe, port.ToString()) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["HOME"] = home;
        psi.Environment["MAIN_OS_SHARED_SECRET"] = Secret;
        var proc = Process.Start(psi)!;
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    /// <summary>
    /// Passing auth null sends no header at all, which differs from sending a wrong secret.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, string? auth = Secret)
    {
        using var req = new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}");
        if (body != null) req.Content = JsonContent.Create(body);
        if (auth != null) req.Headers.Add("X-Sandbox-Auth", auth);
        return await Http.SendAsync(req);
    }

    public async Task<JsonElement> CallAsync(HttpMethod method, string path, object? body = null)
    {
        using var resp = await SendAsync(method, path, body);
        // The body is parsed without checking the status, so error responses can be inspected
        // through their JSON fields.
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
    }

    public async Task InitializeAsync()
    {
        _proc = Start(Home, Port);
        // Up to 150 tries 200 ms apart, about 30 s, and stops early if the process has exited.
        for (var i = 0; i < 150 && !_proc.HasExited; i++)
        {
            try
            {
                using var resp = await Http.GetAsync($"http://127.0.0.1:{Port}/health");
                if (resp.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        throw new InvalidOperationException("The sandbox did not answer /health.");
    }

    public Task DisposeAsync()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored so cleanup continues.
        try { _proc.Kill(entireProcessTree: true); _proc.WaitForExit(5000); } catch (InvalidOperationException) { }
        _proc.Dispose();
        Http.Dispose();
        Directory.Delete(Home, recursive: true);
        return Task.CompletedTask;
    }
}

public sealed class SandboxProgramTests(SandboxProcess sandbox) : IClassFixture<SandboxProcess>
{
    /// <summary>
    /// Escapes each segment but keeps the slashes, so "notes/a dir/b é.txt" becomes
    /// "/workspace/notes/a%20dir/b%20%C3%A9.txt".
    /// </summary>
    private static string WorkspaceUrl(string path) => "/workspace/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

    [Fact]
    public async Task Exec_RunsInWorkspaceAndSeparatesStdoutFromStderr()
    {
        // One command writes to both streams, prints the working directory and exits with 3; a
        // null timeoutSec uses the sandbox default.
        var r = await sandbox.CallAsync(HttpMethod.Post, "/exec", new { command = "echo out; echo err >&2; pwd; exit 3", timeoutSec = (int?)null });

        Assert.Equal(3, r.GetProperty("exitCode").GetInt32());
        // pwd prints the workspace, so commands run with the workspace as their working directory.
        Assert.Equal($"out\n{sandbox.Workspace}\n", r.GetProperty("stdout").GetString());
        Assert.Equal("err\n", r.GetProperty("stderr").GetString());
        Assert.False(r.GetProperty("timedOut").GetBoolean());
    }

    [Fact]
    public async Task Exec_KillsACommandThatOutlivesItsTimeout()
    {
        var r = await sandbox.CallAsync(HttpMethod.Post, "/exec", new { command = "sleep 20; echo late", timeoutSec = 1 });

        Assert.True(r.GetProperty("timedOut").GetBoolean());
        // A killed command reports exit code -1 and nothing from stdout, since echo late never
        // ran.
        Assert.Equal(-1, r.GetProperty("exitCode").GetInt32());
        Assert.Equal("", r.GetProperty("stdout").GetString());
        Assert.EndsWith("[exec timed out after 1s]", r.GetProperty("stderr").GetString());
        // The window from 900 ms to 10 s allows for timer slack on a 1 s timeout while ruling out
        // waiting the full 20 s.
        Assert.InRange(r.GetProperty("durationMs").GetInt64(), 900, 10000);
    }

    [Fact]
    public async Task Workspace_WriteAppendReadListDelete_NestedPath()
    {
        const string path = "notes/a dir/b é.txt";
        var url = WorkspaceUrl(path);

        Assert.Equal(5, (await sandbox.CallAsync(HttpMethod.Put, url, new { content = "hello", append = false })).GetProperty("size").GetInt64());
        // Append adds " world" (6 bytes) to "hello" (5), so the reported size is the new total of
        // 11.
        Assert.Equal(11, (await sandbox.CallAsync(HttpMethod.Put, url, new { content = " world", append = true })).GetProperty("size").GetInt64());
        Assert.Equal("hello world", (await sandbox.CallAsync(HttpMethod.Get, url)).GetProperty("content").GetString());
        // The relative path works because exec runs in the workspace; single quotes keep the
        // spaces in one argument.
        var mode = await sandbox.CallAsync(HttpMethod.Post, "/exec", new { command = $"stat -c %a '{path}'" });
        // Mode 600: files written through the workspace API are readable and writable by the owner
        // only.
        Assert.Equal("600\n", mode.GetProperty("stdout").GetString());

        var list = await sandbox.CallAsync(HttpMethod.Get, "/workspace?list=1");
        Assert.Equal(sandbox.Workspace, list.GetProperty("root").GetString());
        var entries = list.GetProperty("entries").EnumerateArray()
            .Select(e => (e.GetProperty("path").GetString(), e.GetProperty("isDir").GetBoolean(), e.GetProperty("size").GetInt64()))
            .Where(e => e.Item1!.StartsWith("notes"));
        // Listed paths are relative to the workspace root, folders report size 0, and parents come
        // before their children.
        Assert.Equal(new (string?, bool, long)[] { ("notes", true, 0), ("notes/a dir", true, 0), (path, false, 11) }, entries);

        Assert.True((await sandbox.CallAsync(HttpMethod.Delete, url)).GetProperty("deleted").GetBoolean());
        Assert.Equal("not_found", (await sandbox.CallAsync(HttpMethod.Get, url)).GetProperty("error").GetString());
        Assert.False((await sandbox.CallAsync(HttpMethod.Delete, url)).GetProperty("deleted").GetBoolean());
        // Deleting the notes folder through the API returns false.
        Assert.False((await sandbox.CallAsync(HttpMethod.Delete, WorkspaceUrl("notes"))).GetProperty("deleted").GetBoolean());
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("to-file", "../../../../outside.txt")]
    [InlineData("via-state", "state/../outside.txt")] // "state" leads to ~/.veltetra; ".." applies after it
    public async Task Workspace_RefusesAPathOutsideTheWorkspace(string? link, string? target)
    {
        var outside = Path.Combine(sandbox.Home, "outside.txt");
        File.WriteAllText(outside, "secret");
        // Joining "/workspace/" with an absolute path gives a double slash, as the comment says,
        // which tests absolute paths without any link.
        var url = "/workspace/" + outside; // "//home/..." reaches the runner as an absolute path
        if (link is not null)
        {
            var state = Path.Combine(sandbox.Workspace, "state");
            // Made only once, as the fixture and its workspace are shared by every case;
            // "../../.." from the workspace reaches HOME/.veltetra.
            if (!Directory.Exists(state)) Directory.CreateSymbolicLink(state, "../../..");
            // For to-file, four ".." steps from the workspace (personal, agents, .veltetra, HOME)
            // land on HOME/outside.txt.
            File.CreateSymbolicLink(Path.Combine(sandbox.Workspace, link), target!);
            url = WorkspaceUrl(link);
        }

        Assert.Equal("invalid_path", (await sandbox.CallAsync(HttpMethod.Get, url)).GetProperty("error").GetString());
        Assert.Equal("invalid_path", (await sandbox.CallAsync(HttpMethod.Put, url, new { content = "x", append = false })).GetProperty("error").GetString());
        Assert.False((await sandbox.CallAsync(HttpMethod.Delete, url)).GetProperty("deleted").GetBoolean());
        // None of the refused calls may change the file outside the workspace.
        Assert.Equal("secret", File.ReadAllText(outside));
    }

    [Theory]
    [InlineData("/health", null, HttpStatusCode.OK)]
    [InlineData("/workspace?list=1", null, HttpStatusCode.Unauthorized)]
    [InlineData("/workspace?list=1", "wrong-secret", HttpStatusCode.Unauthorized)]
    public async Task Auth_OnlyHealthIsOpenWithoutTheSharedSecret(string path, string? auth, HttpStatusCode expected)
    {
        // With auth null no header is sent; only /health answers without the right secret.
        using var resp = await sandbox.SendAsync(HttpMethod.Get, path, auth: auth);

        Assert.Equal(expected, resp.StatusCode);
    }

    [Fact]
    public async Task Http_ForwardsMethodHeadersAndBodyToALocalServer()
    {
        var port = TestSupport.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request and echoes its method, path, X-Test header, content type and
        // body in one line.
        var served = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var echo = Encoding.UTF8.GetBytes($"{ctx.Request.HttpMethod} {ctx.Request.Url!.AbsolutePath} {ctx.Request.Headers["X-Test"]} {ctx.Request.ContentType} {body}");
            ctx.Response.StatusCode = 201;
            ctx.Response.Headers["X-Echo"] = "yes";
            await ctx.Response.OutputStream.WriteAsync(echo);
            ctx.Response.Close();
        });

        // Lowercase "put" is sent; the echo shows PUT, so the sandbox sends the method in upper
        // case.
        var r = await sandbox.CallAsync(HttpMethod.Post, "/http", new
        {
            method = "put", url = $"http://127.0.0.1:{port}/thing",
            headers = new Dictionary<string, string> { ["X-Test"] = "abc" }, body = "{\"a\":1}", timeoutSec = 5,
        });
        // Awaited so a failure inside the listener fails the test instead of being lost.
        await served;

        Assert.Equal(201, r.GetProperty("status").GetInt32());
        // The request carries the JSON content type with charset utf-8 though the body was given
        // as a plain string.
        Assert.Equal("PUT /thing abc application/json; charset=utf-8 {\"a\":1}", r.GetProperty("body").GetString());
        Assert.Equal("yes", r.GetProperty("headers").GetProperty("X-Echo").GetString());
        Assert.Equal(JsonValueKind.Null, r.GetProperty("error").ValueKind);
    }

    [Theory]
    [InlineData("OPTIONS", "http://127.0.0.1/", "Method 'OPTIONS' not allowed.")]
    [InlineData("GET", "not a url", "Invalid url.")]
    [InlineData("GET", "file:///etc/passwd", "Unsupported scheme 'file'. Use http or https.")]
    public async Task Http_RefusesWhatItCannotSend(string method, string url, string error)
    {
        var r = await sandbox.CallAsync(HttpMethod.Post, "/http", new { method, url });

        // Refused requests are never sent: status stays 0 and the error field holds the reason.
        Assert.Equal(0, r.GetProperty("status").GetInt32());
        Assert.Equal(error, r.GetProperty("error").GetString());
    }

    [Fact]
    public async Task BootstrapLog_IsDeletedOnceReady_AndKeptWhenThePortIsTaken()
    {
        // The fixture's sandbox is ready, so its bootstrap log must be gone within 10 s.
        Assert.True(SpinWait.SpinUntil(() => !File.Exists(Path.Combine(sandbox.AgentDir, "sandbox-bootstrap.log")), TimeSpan.FromSeconds(10)));

        var home = Directory.CreateTempSubdirectory("veltetra-sandbox-").FullName;
        try
        {
            // A second process on the fixture's port cannot bind, exits with 1 and keeps its
            // bootstrap log, which is then read from its own HOME.
            using var second = SandboxProcess.Start(home, sandbox.Port);
            // WaitAsync bounds the wait to 30 s so a process that does not exit fails the test.
            await second.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

            Assert.Equal(1, second.ExitCode);
            var log = File.ReadAllText(Path.Combine(home, ".veltetra", "agents", "personal", "sandbox-bootstrap.log"));
            Assert.Contains("bootstrap session start", log);
            Assert.Contains("address already in use", log);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
