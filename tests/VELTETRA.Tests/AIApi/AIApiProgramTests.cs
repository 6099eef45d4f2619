/*
 * Runs the AI API end to end. A class fixture starts the Python inference script, the sandbox and
 * the AI API as child processes that share one temp HOME, and adds an in-process LocalServer as
 * the core, which the API reaches through VELTETRA_CORE_URL. Tests post chat turns over HTTP and
 * get server-sent events back; Turn keeps only the "data: " lines, and Kinds reduces them to the
 * distinct event types in the order they first appear. The fixture is shared by the whole class,
 * so the personal agent's history and pending confirmations carry over between tests, and checks
 * look at the last messages or at one id. Two tests build AgentLoop, SqliteConversationStore and
 * SandboxClient directly against the running inference and sandbox processes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VELTETRA.Capabilities.AI.API.Agent;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;
using VELTETRA.Capabilities.AI.API.Persistence;

namespace VELTETRA.Tests.AIApi;

/// <summary>The model-server stand-in, the sandbox, a small core server and the AI API, on free 127.0.0.1 ports.</summary>
public sealed class AIApiStack : IAsyncLifetime
{
    /// <summary>
    /// Filled by InitializeAsync; DisposeAsync kills each of these with its whole process tree.
    /// </summary>
    private readonly List<Process> _processes = [];

    /// <summary>
    /// Passed as HOME to every child process; Workspace below it is where the sandbox test expects
    /// the personal agent's files to appear.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory("veltetra-aiapi-").FullName;
    public string Workspace => Path.Combine(Home, ".veltetra", "agents", "personal", "workspace");
    /// <summary>
    /// Ports are chosen when the fixture is constructed, before any process starts; the API learns
    /// the inference and sandbox ports from environment variables.
    /// </summary>
    public int InferencePort { get; } = TestSupport.FreePort();
    public int SandboxPort { get; } = TestSupport.FreePort();
    /// <summary>
    /// Holds the whole base URL; InitializeAsync gets the port back with new Uri(Api).Port.
    /// </summary>
    public string Api { get; } = $"http://127.0.0.1:{TestSupport.FreePort()}";
    /// <summary>
    /// Answers only GET /wlan/state with a fixed JSON body and gives 404 for any other path; its
    /// Seen queue lets the administrator test check the forwarded bearer token.
    /// </summary>
    public LocalServer Core { get; } = new((path, _) =>
        path == "/wlan/state" ? (200, "{\"ssid\":\"veltetra-home\",\"signal\":71}") : (404, "{\"error\":\"no route\"}"));

    public async Task InitializeAsync()
    {
        // The three processes start concurrently, and each StartAsync returns only once its
        // /health succeeds, so every test begins with all services up.
        _processes.AddRange(await Task.WhenAll(
            AIApiTestKit.StartAsync(AIApiTestKit.RepoFile("stubs/inference/server.py"), InferencePort, Home),
            AIApiTestKit.StartAsync("capabilities/ai-sandbox/VELTETRA.Capabilities.AI.Sandbox", SandboxPort, Home),
            AIApiTestKit.StartAsync("capabilities/ai-api/VELTETRA.Capabilities.AI.API", new Uri(Api).Port, Home, new Dictionary<string, string>
            {
                ["VELTETRA_INFERENCE_PORT"] = InferencePort.ToString(),
                ["VELTETRA_SANDBOX_PORT"] = SandboxPort.ToString(),
                ["VELTETRA_CORE_URL"] = Core.Url,
            })));
    }

    public Task DisposeAsync()
    {
        foreach (var p in _processes) { p.Kill(true); p.WaitForExit(5000); }
        Core.Dispose();
        return Task.CompletedTask;
    }
}

public class AIApiProgramTests(AIApiStack stack) : IClassFixture<AIApiStack>
{
    private readonly HttpClient _http = new();

    /// <summary>POSTs to the API and reads the server-sent events of the turn.</summary>
    private async Task<List<TurnEvent>> Turn(string path, object body, string? bearer = null)
    {
        // JsonContent.Create serializes the anonymous object as the JSON request body.
        using var req = new HttpRequestMessage(HttpMethod.Post, stack.Api + path) { Content = JsonContent.Create(body) };
        // The header is added only when a token is given; the administrator test checks that this
        // token reaches the core.
        if (bearer is not null) req.Headers.Authorization = new("Bearer", bearer);
        using var resp = await _http.SendAsync(req);
        // ReadAsStringAsync reads the whole stream, so Turn returns only after the server has
        // ended the turn.
        Assert.Equal("text/event-stream", resp.Content.Headers.ContentType?.MediaType);
        // Each event line has the form "data: {json}", and l[6..] drops that 6-character prefix;
        // blank separator lines and lines without the prefix are skipped.
        return (await resp.Content.ReadAsStringAsync()).Split('\n').Where(l => l.StartsWith("data: "))
            .Select(l => JsonSerializer.Deserialize<TurnEvent>(l[6..], JsonSerializerOptions.Web)!).ToList();
    }

    private async Task<JsonElement> Get(string path) => JsonDocument.Parse(await _http.GetStringAsync(stack.Api + path)).RootElement;

    /// <summary>
    /// Distinct keeps the first-seen order, so content,content,content,done becomes "content,done".
    /// </summary>
    private static string Kinds(List<TurnEvent> events) => string.Join(",", events.Select(e => e.Type).Distinct());

    [Fact]
    public async Task PlainChatStreamsTheAnswerAndLandsInHistory()
    {
        var events = await Turn("/agents/personal/chat", new { message = "Good morning, assistant" });

        Assert.Equal("content,done", Kinds(events));
        // The final done event carries the whole answer, which must equal the streamed content
        // chunks joined in order.
        var done = events[^1].Text!;
        Assert.Equal(string.Concat(events.Where(e => e.Type == "content").Select(e => e.Text)), done);
        Assert.Contains("Good morning, assistant", done);
        // TakeLast(2) because other tests in the class also write to this agent's history.
        var history = (await Get("/agents/personal/history")).GetProperty("messages").EnumerateArray().TakeLast(2)
            .Select(m => $"{m.GetProperty("role")}:{m.GetProperty("content")}");
        Assert.Equal(["user:Good morning, assistant", "assistant:" + done], history);
    }

    [Fact]
    public async Task AdministratorCallsTheCoreAndAnswersFromItsReply()
    {
        // The message names the get_wlan_state tool; the API calls the core for it and passes on
        // the caller's bearer token.
        var events = await Turn("/agents/administrator/chat", new { message = "Please check get_wlan_state" }, bearer: "user-token");

        Assert.Equal("preamble,tool,content,done", Kinds(events));
        // A Seen entry is "METHOD path|Authorization|body", and a GET without a body leaves the
        // trailing "|" empty.
        Assert.Contains("GET /wlan/state|Bearer user-token|", stack.Core.Seen);
        // The answer is built from the JSON that the LocalServer returned for /wlan/state.
        Assert.Equal("get_wlan_state says: ssid is veltetra-home, signal is 71", events[^1].Text);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SandboxExecWaitsForTheUsersConfirmation(bool approved)
    {
        // The file name includes the theory value, so the two cases use different files in the
        // shared workspace.
        var file = Path.Combine(stack.Workspace, $"ran-{approved}.txt");
        var asked = await Turn("/agents/personal/chat", new { message = $"Use sandbox_exec: echo hi > ran-{approved}.txt" });

        // The turn stops at a confirmation event without running the command: the file must not
        // exist yet, and the id is listed as pending.
        Assert.Equal("preamble,confirmation", Kinds(asked));
        var confirmation = asked[^1];
        Assert.Equal(("sandbox_exec", "I'll call sandbox_exec now."), (confirmation.Tool, confirmation.Text));
        Assert.Contains(confirmation.Id, (await Get("/agents/personal/pending-confirmations")).EnumerateArray().Select(c => c.GetProperty("id").GetString()));
        Assert.False(File.Exists(file));

        // Posting the id and the decision resumes the turn, which then either runs the tool or
        // reports that it was declined.
        var resumed = await Turn("/agents/personal/chat/confirmation", new { id = confirmation.Id, approved });

        Assert.Equal("tool,content,done", Kinds(resumed));
        Assert.Equal(approved, File.Exists(file));
        // Split(", stdout")[0] drops the output part, leaving only the exit code or the decline
        // error to compare.
        Assert.Equal(approved ? "sandbox_exec says: exitCode is 0" : "sandbox_exec says: error is The user declined this action.",
            resumed[^1].Text!.Split(", stdout")[0]);
        Assert.DoesNotContain(confirmation.Id, (await Get("/agents/personal/pending-confirmations")).EnumerateArray().Select(c => c.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task ClearEmptiesHistoryAndPendingConfirmations()
    {
        // The delete_file request leaves a confirmation that is never answered, so the clear call
        // has something to remove.
        await Turn("/agents/personal/chat", new { message = "Use delete_file: notes.txt" });
        Assert.NotEmpty((await Get("/agents/personal/pending-confirmations")).EnumerateArray());

        var resp = await _http.PostAsync(stack.Api + "/agents/personal/history/clear", null);

        Assert.True(resp.IsSuccessStatusCode);
        Assert.Empty((await Get("/agents/personal/history")).GetProperty("messages").EnumerateArray());
        Assert.Empty((await Get("/agents/personal/pending-confirmations")).EnumerateArray());
    }

    [Fact]
    public async Task UnknownAgentIsNotFound()
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, stack.Api + "/agents/nobody/chat") { Content = JsonContent.Create(new { message = "hi" }) };
        Assert.Equal(HttpStatusCode.NotFound, (await _http.SendAsync(req)).StatusCode);
    }

    [Fact]
    public async Task SummaryFoldsOldMessagesOnceOverItsThreshold()
    {
        var http = new HttpClient();
        var inference = $"http://127.0.0.1:{stack.InferencePort}";
        // A separate database in a fresh temp folder, so the API process's history does not count
        // toward the threshold.
        var store = new SqliteConversationStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "conversation.db"));
        var agent = new PersonalAgent(new SandboxClient($"http://127.0.0.1:{stack.SandboxPort}"), store, "low");
        // TokenThreshold and MinLiveMessages are set low so that the first turn stays below them
        // and the second turn triggers a summary.
        var loop = new AgentLoop(http, inference, "gpt-oss-20b", new HarmonyDialect(),
            new Dictionary<string, SummaryManager> { ["personal"] = new(store, http, inference, "gpt-oss-20b") { TokenThreshold = 60, MinLiveMessages = 4 } });

        // The events are thrown away; only what the store holds afterwards is checked.
        await foreach (var _ in loop.RunTurnAsync(agent, "First question about the garden", null, CancellationToken.None)) { }
        Assert.Null(store.LatestSummary());
        await foreach (var _ in loop.RunTurnAsync(agent, "Second question about the roses", null, CancellationToken.None)) { }

        Assert.StartsWith("Earlier: [user]: First question about the garden; [assistant (final)]: You said:", store.LatestSummary()!.Content);
        // User messages are compared by content and all others by role, so the live part is
        // exactly the second question and its answer.
        Assert.Equal(["Second question about the roses", "assistant"], store.LoadLiveMessages().Select(m => m.Role == "user" ? m.Content : m.Role));
    }

    [Fact]
    public async Task SandboxClientSendsTheSharedSecret()
    {
        var url = $"http://127.0.0.1:{stack.SandboxPort}";
        // The variable is set before each constructor, giving the two clients different secrets,
        // and the previous value is restored afterwards because the environment is process-wide.
        var previous = Environment.GetEnvironmentVariable("MAIN_OS_SHARED_SECRET");
        Environment.SetEnvironmentVariable("MAIN_OS_SHARED_SECRET", AIApiTestKit.Secret);
        var sandbox = new SandboxClient(url);
        Environment.SetEnvironmentVariable("MAIN_OS_SHARED_SECRET", "wrong");
        var outsider = new SandboxClient(url);
        Environment.SetEnvironmentVariable("MAIN_OS_SHARED_SECRET", previous);

        await sandbox.WriteFileAsync("notes/client.txt", "from the client", append: false, CancellationToken.None);

        Assert.Contains("from the client", await sandbox.ReadFileAsync("notes/client.txt", CancellationToken.None));
        Assert.Contains("client.txt", await sandbox.ListAsync(CancellationToken.None));
        // A wrong secret does not throw here; the listing comes back as text containing
        // "unauthorized".
        Assert.Contains("unauthorized", await outsider.ListAsync(CancellationToken.None));
    }
}
