/*
 * Runs VELTETRA.Core as a real process and tests it over HTTP. CoreFixture starts the Python
 * domain manager script on port 0, reads its URL from the process output, registers an instance
 * and a "home" subdomain there, and writes the matching identity file. It then starts the Core
 * with PATH, device file, data paths and the domain manager URL set through the environment, and
 * waits until /lan/state reports network state. Tests compare the Core's answers with the copied
 * device.json. Some tests also start their own processes, such as a second Core with a bad
 * password or the AI API with the inference script, and show the collected output when a start
 * fails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VELTETRA.Tests.Core;

/// <summary>
/// Starts VELTETRA.Core as a process with the stand-ins (stubs/bin first on PATH, the stub device,
/// the Domain Manager stand-in), temp data folders and a free port, and calls it over HTTP.
/// </summary>
public sealed class CoreFixture : IDisposable
{
    public static readonly string Root = TestSupport.RepositoryRoot;
    /// <summary>
    /// Serves as the working directory, HOME, and the log and database root for the Core and the
    /// later processes.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("veltetra-core-").FullName;
    public readonly JsonNode Device;
    public readonly string InstanceId;
    public readonly HttpClient Http;
    public readonly string Url;
    private readonly Process _domainManager;
    private readonly Process _core;
    private readonly StringBuilder _coreOutput = new();

    public CoreFixture()
    {
        // The fixture works on its own copy, and VELTETRA_STUB_DEVICE points the Core at that
        // copy.
        File.Copy(Path.Combine(Root, "stubs", "device.json"), Path.Combine(Dir, "device.json"));
        Device = JsonNode.Parse(File.ReadAllText(Path.Combine(Dir, "device.json")))!;

        var dmOutput = new StringBuilder();
        // Port 0 lets the script choose its own port, which it prints in a "listening on" line.
        _domainManager = Start("python3", [Path.Combine(Root, "stubs", "domain-manager", "domain_manager.py"), "--port", "0"], Dir, new(), dmOutput);
        // Output handlers append from other threads, so reads take the same lock.
        WaitUntil(() => { lock (dmOutput) return dmOutput.ToString().Contains("listening on"); }, _domainManager, dmOutput);
        var line = dmOutput.ToString().Split('\n').First(l => l.Contains("listening on"));
        // The URL runs from the first "http" to the end of the line, with whitespace trimmed.
        var domainManagerUrl = line[line.IndexOf("http", StringComparison.Ordinal)..].Trim();
        using var dm = new HttpClient { BaseAddress = new Uri(domainManagerUrl) };
        // The stand-in reads bodies by Content-Length, so no chunked JSON content.
        HttpResponseMessage Post(string path, object body) =>
            dm.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        // .Result blocks because a constructor cannot await.
        InstanceId = Post("api/instances", new { instanceType = "SOFTWARE", version = "1.0" })
            .Content.ReadFromJsonAsync<JsonNode>().Result!["instanceId"]!.GetValue<string>();
        // The "SOFTWARE;1.0;id" identity file in the Core's working directory ties the Core to the
        // instance just registered.
        File.WriteAllText(Path.Combine(Dir, "identity"), $"SOFTWARE;1.0;{InstanceId}");
        // The "home" subdomain is what the eligibility test expects as the existing domain.
        Post("api/subdomains", new { instanceId = InstanceId, subdomain = "home", externalIp = "127.0.0.1" });

        Url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        _core = StartCore(Dir, Environment(domainManagerUrl, Url), _coreOutput);
        // The 30-second timeout bounds each test call to the Core.
        Http = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(30) };
        // Ready once the network monitor's first poll has filled the state.
        WaitUntil(() => Answers(Http, "/lan/state") && Http.GetStringAsync("/lan/state").Result.Contains("isConnected"), _core, _coreOutput);
    }

    public static bool Answers(HttpClient http, string path)
    {
        // .Result wraps a refused connection in AggregateException, which counts as not answering
        // yet.
        try { return http.GetAsync(path).Result.IsSuccessStatusCode; }
        catch (AggregateException) { return false; }
    }

    /// <summary>Waits up to 90 s for the condition while the process runs; fails with its output otherwise.</summary>
    public static void WaitUntil(Func<bool> condition, Process process, StringBuilder output)
    {
        // The condition is checked every 300 ms for up to 90 s; exit is checked before the
        // deadline, so a crashed process fails at once with its exit code and output.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (!condition())
        {
            if (process.HasExited) throw new Exception($"{process.StartInfo.FileName} exited ({process.ExitCode}):\n{output}");
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{process.StartInfo.FileName} did not answer:\n{output}");
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// The repository's stubs/bin comes first on PATH, so its programs are found before the system
    /// ones; ASPNETCORE_URLS binds the Core to the given URL.
    /// </summary>
    public Dictionary<string, string> Environment(string domainManagerUrl, string url) => new()
    {
        ["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH"),
        ["VELTETRA_STUB_DEVICE"] = Path.Combine(Dir, "device.json"),
        ["HOME"] = Dir,
        ["Logging__DatabasePath"] = Path.Combine(Dir, "logs"),
        ["Logging__ConfigPath"] = Dir,
        ["Persistence__DatabasePath"] = Path.Combine(Dir, "db"),
        ["Persistence__MasterPassword"] = "correct horse battery staple",
        ["MAIN_OS_SHARED_SECRET"] = "core-test-secret",
        ["DomainManager__BaseUrl"] = domainManagerUrl,
        ["ASPNETCORE_URLS"] = url,
    };

    public static string CoreDirectory
    {
        get
        {
            // BaseDirectory ends in bin/<configuration>/<framework>/; trimming the slash makes
            // Name the framework and Parent the configuration, and the Core build is looked up
            // under the same pair.
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            return Path.Combine(Root, "VELTETRA.Core", "bin", output.Parent!.Name, output.Name);
        }
    }

    public static Process StartCore(string dir, Dictionary<string, string> env, StringBuilder output) =>
        Start(Path.Combine(CoreDirectory, "VELTETRA.Core"), [], dir, env, output);

    public static Process Start(string file, string[] args, string dir, Dictionary<string, string> env, StringBuilder output)
    {
        var psi = new ProcessStartInfo(file) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        var process = Process.Start(psi)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }



    public void Dispose()
    {
        // SIGTERM: the Core stops its monitors and workloads and exits by itself.
        Process.Start("kill", ["-TERM", _core.Id.ToString()])!.WaitForExit();
        if (!_core.WaitForExit(15000)) _core.Kill(true);
        _domainManager.Kill(true);
        Http.Dispose();
        // A folder that cannot be deleted is left behind rather than failing the dispose.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

public class CoreProgramTests(CoreFixture core) : IClassFixture<CoreFixture>
{
    private async Task<JsonNode> Get(string path) =>
        (await core.Http.GetFromJsonAsync<JsonNode>(path))!;

    [Fact]
    public async Task DeviceInfoAndCapabilitiesComeFromIdentityAndStubDevice()
    {
        var info = await Get("/device/info");
        Assert.Equal("SOFTWARE", (string?)info["name"]);
        Assert.Equal(core.InstanceId, (string?)info["instanceId"]);
        Assert.Equal(new Uri(core.Url).Port, (int?)info["httpPort"]);
        // Device addresses have a "/prefix" suffix; the part before '/' is the plain address.
        Assert.Equal(((string)core.Device["ethernet"]!["address"]!).Split('/')[0], (string?)info["lanIp"]);

        var capabilities = await Get("/device/capabilities");
        Assert.True((bool?)capabilities["network"]!["wifi"]);
        Assert.True((bool?)capabilities["network"]!["ethernet"]);
        Assert.Equal("WPAN", (string?)(await Get("/device/setup-defaults"))["networkMode"]);
    }

    [Fact]
    public async Task DeviceOverviewGathersIdentityNetworkAndCapabilityCounts()
    {
        var overview = await Get("/device/overview");
        Assert.Equal(core.InstanceId, (string?)overview["identity"]!["instanceId"]);
        Assert.Equal((string?)core.Device["wifi"]!["connected"], (string?)overview["network"]!["wlan"]!["ssid"]);

        var capabilities = await Get("/capabilities");
        Assert.Equal(capabilities["available"]!.AsArray().Count, (int?)overview["capabilities"]!["available"]);
        Assert.Equal(capabilities["installed"]!.AsArray().Count, (int?)overview["capabilities"]!["installed"]);
        // The fixture never starts a capability, so the running count is 0.
        Assert.Equal(0, (int?)overview["capabilities"]!["running"]);
    }

    [Theory]
    [InlineData("", "Persistence__MasterPassword is not set")]
    [InlineData("another password", "Persistence__MasterPassword does not unlock the encrypted databases")]
    public void MissingOrWrongMasterPasswordStopsTheStartInOneLine(string password, string expectedOutput)
    {
        var output = new StringBuilder();
        // The second Core uses the same Dir, so it meets the databases the fixture's Core already
        // encrypted; it also gets an empty domain manager URL and its own port.
        var env = core.Environment("", $"http://127.0.0.1:{TestSupport.FreePort()}");
        env["Persistence__MasterPassword"] = password;
        using var second = CoreFixture.StartCore(core.Dir, env, output);
        // The parameterless WaitForExit then waits until the redirected output is fully read, so
        // the assertions see all of it.
        Assert.True(second.WaitForExit(60000), "the Core kept running");
        second.WaitForExit();

        Assert.Equal(1, second.ExitCode);
        Assert.Contains(expectedOutput, output.ToString());
        // "   at " begins stack-trace lines, so the failure must be the single message with no
        // trace.
        Assert.DoesNotContain("   at ", output.ToString());
    }

    [Fact]
    public async Task WlanAndLanStateComeFromTheStubDevice()
    {
        var wlan = await Get("/wlan/state");
        Assert.True((bool?)wlan["isConnected"]);
        Assert.Equal((string?)core.Device["wifi"]!["connected"], (string?)wlan["ssid"]);
        Assert.Equal(((string)core.Device["wifi"]!["address"]!).Split('/')[0], (string?)wlan["ipAddress"]);

        var lan = await Get("/lan/state");
        Assert.True((bool?)lan["isConnected"]);
        Assert.Equal((string?)core.Device["ethernet"]!["gateway"], (string?)lan["gateway"]);
    }

    [Fact]
    public async Task DomainManagerEligibilityAndIpComeFromTheStandIn()
    {
        var eligibility = await Get("/domain-manager/eligibility");
        Assert.Equal(core.InstanceId, (string?)eligibility["instanceId"]);
        Assert.Equal("home.veltetra.me", (string?)eligibility["existingFullDomain"]);
        Assert.Equal("127.0.0.1", (string?)(await Get("/domain-manager/my-ip"))["ipAddress"]);
    }

    [Fact]
    public async Task PersistenceLevelGoesToTraceWithRevertWindowAndBack()
    {
        // A Trace level with a revert window reports revertsAtUtc; setting Debug without a window
        // clears it again.
        var trace = await (await core.Http.PutAsJsonAsync("/config/logs/persistence-level", new { level = "Trace", revertAfterMinutes = 15 }))
            .Content.ReadFromJsonAsync<JsonNode>();
        Assert.Equal("Trace", (string?)trace!["current"]);
        Assert.NotNull((string?)(await Get("/config/logs/persistence-level"))["revertsAtUtc"]);

        var back = await (await core.Http.PutAsJsonAsync("/config/logs/persistence-level", new { level = "Debug" }))
            .Content.ReadFromJsonAsync<JsonNode>();
        Assert.Equal("Debug", (string?)back!["current"]);
        Assert.Null(back["revertsAtUtc"]);
    }

    [Fact]
    public async Task RaisedPersistenceLevelKeepsLowerEntriesOutOfRecentLogs()
    {
        // At Warning, the Information-level "Request starting" entry of the hidden probe is not
        // stored; after going back to Debug, the kept probe's entry is.
        await core.Http.PutAsJsonAsync("/config/logs/persistence-level", new { level = "Warning" });
        await core.Http.GetAsync("/device/setup-defaults?probe=hidden");
        await core.Http.PutAsJsonAsync("/config/logs/persistence-level", new { level = "Debug" });
        await core.Http.GetAsync("/device/setup-defaults?probe=kept");

        JsonArray logs = [];
        // Polls up to 50 times at 200 ms until the kept probe appears.
        for (var i = 0; i < 50 && !logs.ToJsonString().Contains("probe=kept"); i++)
        {
            await Task.Delay(200);
            logs = (await core.Http.GetFromJsonAsync<JsonArray>("/logs/recent?level=Information&limit=500"))!;
        }
        // "Request starting" is written before the answer goes out, so before the level is lowered again.
        var started = logs.Select(e => (string?)e!["message"] ?? "").Where(m => m.StartsWith("Request starting")).ToList();
        Assert.Contains(started, m => m.Contains("probe=kept"));
        Assert.DoesNotContain(started, m => m.Contains("probe=hidden"));
        // Asking for level=Information must return no Debug entries.
        Assert.All(logs, e => Assert.NotEqual("Debug", (string?)e!["level"]));
    }

    [Fact]
    public async Task WorkloadsAndHostsListDefinitionsAndTheLocalHost()
    {
        var workloads = (await core.Http.GetFromJsonAsync<JsonArray>("/workloads"))!;
        // Order sorts the ids, so the comparison does not depend on the listing order.
        Assert.Equal(["ai-api", "ai-inference", "ai-sandbox"], workloads.Select(w => (string)w!["id"]!).Order());
        // At least one workload lists macOS as its only supported OS.
        Assert.Contains(workloads, w => w!["requirements"]!["supportedOS"]!.ToJsonString() == "[\"macOS\"]");

        var host = Assert.Single((await core.Http.GetFromJsonAsync<JsonArray>("/hosts"))!)!;
        Assert.Equal("local", (string?)host["id"]);
        Assert.Equal("Linux", (string?)host["info"]!["os"]);
        Assert.Empty(host["instances"]!.AsArray());
    }

    [Fact]
    public async Task AIAssistantInstallIsRefusedOnLinuxForAIInferencePrerequisites()
    {
        // The install is only accepted here (202); the test then polls up to 100 times at 100 ms
        // until the status becomes "error".
        Assert.Equal(HttpStatusCode.Accepted, (await core.Http.PostAsync("/capabilities/ai-assistant/install", null)).StatusCode);

        JsonNode? capability = null;
        for (var i = 0; i < 100 && (string?)capability?["status"] != "error"; i++)
        {
            await Task.Delay(100);
            capability = await core.Http.GetFromJsonAsync<JsonNode>("/capabilities/ai-assistant");
        }
        Assert.Equal("error", (string?)capability!["status"]);
        Assert.StartsWith("ai-inference: Requires macOS", (string?)capability["error"]);
        // The refused install must leave the local host without instances.
        Assert.Empty((await core.Http.GetFromJsonAsync<JsonArray>("/hosts"))![0]!["instances"]!.AsArray());
    }

    [Theory]
    [InlineData("/capabilities/no-such-capability")]
    [InlineData("/capabilities/ai-assistant/api/health")] // not running: no port to pass the call on to
    public async Task CapabilityRoutesAnswerNotFoundWithoutACapabilityOrItsPort(string path)
    {
        Assert.Equal(HttpStatusCode.NotFound, (await core.Http.GetAsync(path)).StatusCode);
    }

    [Fact]
    public async Task AIApiAnswersAnAdministratorQuestionWithTheCoresLanState()
    {
        // The test's own inference and API processes use free ports and the fixture's Dir as HOME,
        // and the API reaches the fixture's Core through VELTETRA_CORE_URL.
        int inferencePort = TestSupport.FreePort(), apiPort = TestSupport.FreePort();
        var env = new Dictionary<string, string>
        {
            ["HOME"] = core.Dir,
            ["VELTETRA_INFERENCE_PORT"] = inferencePort.ToString(),
            ["VELTETRA_CORE_URL"] = core.Url,
        };
        var output = new StringBuilder();
        using var inference = CoreFixture.Start("python3", [Path.Combine(CoreFixture.Root, "stubs", "inference", "server.py"), inferencePort.ToString()], core.Dir, env, output);
        using var api = CoreFixture.Start(Path.Combine(CoreFixture.CoreDirectory, "capabilities", "ai-api", "VELTETRA.Capabilities.AI.API"), [apiPort.ToString()], core.Dir, env, output);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{apiPort}") };
            CoreFixture.WaitUntil(() => CoreFixture.Answers(http, "/health"), api, output);

            var turn = await (await http.PostAsJsonAsync("/agents/administrator/chat", new { message = "Please check get_lan_state" }))
                .Content.ReadAsStringAsync();

            // The answer must carry the ethernet address from the device file, which the Core
            // returns on /lan/state.
            Assert.Contains($"ipAddress is {((string)core.Device["ethernet"]!["address"]!).Split('/')[0]}", turn);
        }
        finally
        {
            // Both processes are killed in finally, so they are gone even when an assertion fails.
            inference.Kill(true);
            api.Kill(true);
        }
    }
}
