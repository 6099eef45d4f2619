using System.Text;
using System.Text.Json;
using VELTETRA.Capabilities.AI.API.Agent;
using VELTETRA.Capabilities.AI.API.Dialects;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;
using VELTETRA.Capabilities.AI.API.Manifests;
using VELTETRA.Capabilities.AI.API.Persistence;
using VELTETRA.WidgetManifest.Schema.Widgets;

namespace VELTETRA.Tests.AIApi;

public class AIApiPartsTests
{
    /// <summary>Chat-completions SSE carrying <paramref name="harmony"/> in deltas of <paramref name="size"/> chars.</summary>
    private static MemoryStream Sse(string harmony, int size)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < harmony.Length; i += size)
        {
            var delta = harmony.Substring(i, Math.Min(size, harmony.Length - i));
            sb.Append("data: ").Append(JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = delta } } } })).Append("\n\n");
        }
        sb.Append("data: [DONE]\n\n");
        return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>Events in short form, consecutive chunks of one kind joined.</summary>
    private static async Task<string> Events(string harmony, int size)
    {
        var parts = new List<string>();
        await foreach (var e in new HarmonyDialect().Parse(Sse(harmony, size), CancellationToken.None))
        {
            var (kind, text) = e switch
            {
                ReasoningChunk r => ("R", r.Text),
                AssistantContentChunk c => ("A", c.Text),
                AssistantPreambleChunk p => ("P", p.Text),
                ToolCallProposed t => ("T", t.ToolName + " " + t.Args.GetRawText()),
                StreamClosed s => ("X", s.Reason),
                _ => ("Done", ""),
            };
            // Only R and A chunks are merged, so split reasoning or content compares as one
            // string. P, T and X stay separate, and an entry with empty text is written without a
            // colon, so it never matches.
            if (parts.Count > 0 && parts[^1].StartsWith(kind + ":") && kind is "R" or "A") parts[^1] += text;
            else parts.Add(text.Length > 0 ? $"{kind}:{text}" : kind);
        }
        return string.Join("|", parts);
    }

    /// <summary>
    /// Small sizes split the &lt;|...|&gt; markers across deltas. The cases expect Done on plain
    /// text and on a stream with no &lt;|return|&gt;, no Done after a tool call, and only X when
    /// the args are not valid JSON.
    /// </summary>
    [Theory]
    [InlineData("<|channel|>analysis<|message|>User greets.<|end|><|start|>assistant<|channel|>final<|message|>Hello there!<|return|>", 5,
        "R:User greets.|A:Hello there!|Done")]
    [InlineData("<|channel|>analysis<|message|>Think<|end|><|start|>assistant<|channel|>final<|message|>Hi", 3, "R:Think|A:Hi|Done")]
    [InlineData("<|channel|>commentary<|message|>Checking the WLAN.<|end|><|start|>assistant<|channel|>commentary to=functions.get_capability_status <|constrain|>json<|message|>{\"id\":\"ai-assistant\"}", 4,
        "P:Checking the WLAN.|T:get_capability_status {\"id\":\"ai-assistant\"}")]
    [InlineData("Just plain text, no markers.", 6, "A:Just plain text, no markers.|Done")]
    [InlineData("<|channel|>commentary to=functions.get_wlan_state<|message|>{\"id\": oops<|call|>", 7, "X:malformed tool-call args from 'functions.get_wlan_state'")]
    public async Task HarmonyDialectTurnsSplitStreamsIntoEvents(string harmony, int size, string expected) =>
        Assert.Equal(expected, await Events(harmony, size));

    [Fact]
    public void PromptBuilderRendersRequiredAndOptionalParameters()
    {
        var text = HarmonyPromptBuilder.BuildDeveloperMessage("Be brief.", new ToolRegistry(BuiltInTools.All("http://core", new HttpClient())).Schemas);
        Assert.StartsWith("Be brief.\n\n# Tools\n\n## functions\n\nnamespace functions {\n", text);
        Assert.Contains("    type get_wlan_state = () => any;\n", text);
        // A parameter's description is rendered as a comment above it. Required parameters have no
        // "?".
        Assert.Contains("    type get_capability_status = (_: {\n        // Capability id (e.g. \"ai-assistant\").\n        id: string,\n    }) => any;\n", text);
        Assert.Contains("        limit?: number,\n", text);
    }

    [Theory]
    [InlineData("get_capability_status", "{\"id\":\"ai assistant\",\"detail\":\"full\"}", true, "GET /capabilities/ai%20assistant?detail=full|Bearer tok|")]
    [InlineData("get_recent_logs", "{\"level\":\"Error\",\"limit\":5,\"runId\":null}", true, "GET /logs/recent?level=Error&limit=5|Bearer tok|")]
    [InlineData("set_log_persistence_level", "{\"level\":\"Trace\"}", true, "PUT /config/logs/persistence-level|Bearer tok|{\"level\":\"Trace\"}")]
    [InlineData("start_capability", "{\"id\":\"broken\"}", false, "POST /capabilities/broken/start|Bearer tok|")]
    public async Task HttpToolCallsTheCore(string tool, string args, bool ok, string expectedRequest)
    {
        // Any path containing "broken" gets a 500, which drives the failing case.
        using var core = new LocalServer((path, _) => path.Contains("broken") ? (500, "{\"error\":\"boom\"}") : (200, "{\"ok\":true}"));
        var tools = new ToolRegistry(BuiltInTools.All(core.Url, new HttpClient()));

        var result = await tools.FindByName(tool)!.ExecuteAsync(JsonDocument.Parse(args).RootElement, "tok", CancellationToken.None);

        // Seen holds "method path|Authorization|body". The expected strings show the space escaped
        // as %20, the null runId left out of the query, and the token sent as Bearer.
        Assert.Equal(expectedRequest, Assert.Single(core.Seen));
        Assert.Equal(ok, result.Ok);
        Assert.Equal(ok ? null : "HTTP 500: {\"error\":\"boom\"}", result.Error);
    }

    [Theory]
    [InlineData("{}", 400, "Missing required arg: id")]
    [InlineData("{\"id\":\"x\"}", 0, "Core unreachable")]
    public async Task HttpToolReportsFailuresWithoutThrowing(string args, int status, string error)
    {
        // The free port has no listener. A missing id is expected to fail with 400 before any
        // request, and an unreachable core gives status 0.
        var tool = new ToolRegistry(BuiltInTools.All($"http://127.0.0.1:{TestSupport.FreePort()}", new HttpClient())).FindByName("stop_capability")!;

        var result = await tool.ExecuteAsync(JsonDocument.Parse(args).RootElement, null, CancellationToken.None);

        Assert.False(result.Ok);
        Assert.Equal(status, result.StatusCode);
        Assert.StartsWith(error, result.Error);
    }

    [Theory]
    [InlineData("sandbox_exec", "{\"command\":\"ls\",\"timeoutSec\":\"10\"}", "POST /exec||{\"command\":\"ls\",\"timeoutSec\":null}")]
    [InlineData("http_request", "{\"method\":\"POST\",\"url\":\"http://h/\",\"body\":{\"a\":1}}",
        "POST /http||{\"method\":\"POST\",\"url\":\"http://h/\",\"headers\":null,\"body\":\"{\\u0022a\\u0022:1}\",\"timeoutSec\":null}")]
    public async Task SandboxToolsTakeArgumentsOfAnotherJsonKind(string tool, string args, string expectedRequest)
    {
        using var sandbox = new LocalServer((_, _) => (200, "{}"));
        var tools = new ToolRegistry(SandboxTools.All(new SandboxClient(sandbox.Url)));

        var result = await tools.FindByName(tool)!.ExecuteAsync(JsonDocument.Parse(args).RootElement, null, CancellationToken.None);

        Assert.True(result.Ok);
        Assert.Equal(expectedRequest, Assert.Single(sandbox.Seen));
    }

    [Fact]
    public void ConversationStoreKeepsLiveMessagesSummariesAndClears()
    {
        var store = new SqliteConversationStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "a", "conversation.db"));
        var first = store.AppendMessage("user", "", null, "What is my WLAN state?");
        var second = store.AppendMessage("assistant", "commentary", "functions.get_wlan_state", "{}");
        store.AppendMessage("tool", "", "functions.get_wlan_state", "{\"ssid\":\"home\"}");

        // Ids are consecutive, so the tool message gets second + 1.
        Assert.Equal(new[] { first, second, second + 1 }, store.LoadLiveMessages().Select(m => m.Id));
        Assert.Equal("functions.get_wlan_state", store.LoadLiveMessages()[1].Recipient);
        // Written as one count per live message, in append order.
        Assert.Equal(7 + 1 + 5, store.CountLiveTokens());

        store.InsertSummary(second, "Asked about WLAN.", 4);
        // Archiving through the summarised id leaves only the later tool message live.
        store.ArchiveMessagesUpTo(second);

        Assert.Equal("tool", Assert.Single(store.LoadLiveMessages()).Role);
        Assert.Equal(("Asked about WLAN.", second), (store.LatestSummary()!.Content, store.LatestSummary()!.CoversThroughMessageId));
        // After ClearAll neither live messages nor a summary remain.
        Assert.Equal(1 + 3, store.ClearAll());
        Assert.Empty(store.LoadLiveMessages());
        Assert.Null(store.LatestSummary());
    }

    [Fact]
    public void ConversationStoreResolvesPendingConfirmations()
    {
        var store = new SqliteConversationStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "conversation.db"));
        store.InsertPendingConfirmation(new StoredPendingConfirmation("c1", "stop_capability", "{\"id\":\"a\"}", "I'll stop a.", DateTime.UtcNow));
        store.InsertPendingConfirmation(new StoredPendingConfirmation("c2", "stop_capability", "{\"id\":\"b\"}", "I'll stop b.", DateTime.UtcNow));

        // A rejection still resolves the entry. c1 leaves the unresolved list but stays readable
        // with Approved false and a timestamp.
        store.ResolveConfirmation("c1", approved: false);

        Assert.Equal("c2", Assert.Single(store.ListUnresolvedConfirmations()).Id);
        var c1 = store.GetPendingConfirmation("c1")!;
        Assert.Equal((true, (bool?)false), (c1.Resolved, c1.Approved));
        Assert.NotNull(c1.ResolvedAt);
        Assert.Null(store.GetPendingConfirmation("nope"));
    }

    [Fact]
    public void TokenCountersCountText()
    {
        // Seven chars give 2 heuristic tokens, and empty text counts as 0.
        Assert.Equal(2, new HeuristicTokenCounter().Count("abcdefg"));
        Assert.Equal(2, TiktokenCounter.ForGptOss().Count("hello world"));
        Assert.Equal(0, TiktokenCounter.ForGptOss().Count(""));
    }

    [Fact]
    public void ManifestNamesThePersonalAgentEndpoints()
    {
        var manifest = PersonalChatManifestFactory.Build();
        var chat = manifest.Screen.Layout.Config.Deserialize<AgentChatConfig>()!;

        Assert.Equal(("AgentChat", "personal"), (manifest.Screen.Layout.Widget, chat.AgentId));
        // All five endpoints share the personal agent's prefix and differ only in their suffix.
        Assert.Equal(
            new[] { "chat", "history", "chat/confirmation", "history/clear", "pending-confirmations" }.Select(s => "/capabilities/ai-assistant/api/agents/personal/" + s),
            new[] { chat.Endpoints.Chat, chat.Endpoints.History, chat.Endpoints.Confirmation, chat.Endpoints.Clear, chat.Endpoints.PendingConfirmations });
    }
}
