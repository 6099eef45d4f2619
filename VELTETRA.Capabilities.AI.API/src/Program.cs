/*
 * Reads its settings from the environment and builds both agents, each with its own SQLite store,
 * plus a summary manager per agent and one shared AgentLoop. It then serves health, chat,
 * confirmation, history and pending-confirmation routes; the chat routes stream TurnEvents as
 * server-sent events.
 */
using VELTETRA.Capabilities.AI.API.Agent;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;
using VELTETRA.Capabilities.AI.API.Persistence;

// AI capability API: `VELTETRA.Capabilities.AI.API <port>`, started by AIApiWorkloadDefinition.
// Serves the agents' chat over the model server (inference), the VELTETRA Core (administrator
// tools) and the sandbox daemon (personal tools), all on 127.0.0.1.
var port = args.Length > 0 ? args[0] : "8881";
// An empty variable counts as unset, so the fallback applies.
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
var inferenceBase = "http://127.0.0.1:" + Setting("VELTETRA_INFERENCE_PORT", "8880");
var sandboxBase = "http://127.0.0.1:" + Setting("VELTETRA_SANDBOX_PORT", "8882");
var modelId = Setting("VELTETRA_MODEL_ID", "gpt-oss-20b");
var reasoning = Setting("VELTETRA_REASONING", "low");
// Trailing slashes are trimmed so appended paths don't double them.
var coreBase = Setting("VELTETRA_CORE_URL", "http://127.0.0.1:5000").TrimEnd('/');

var builder = WebApplication.CreateBuilder();
// Listens on the loopback address only.
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
var loggers = app.Services.GetRequiredService<ILoggerFactory>();

// One client for inference and the Core. Streamed inference is read past the headers, which
// the timeout does not cover; a long prompt may take minutes to its first token.
var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
// One counter shared by the stores and the summary managers, so their token counts agree.
var tokens = new HeuristicTokenCounter();
IConversationStore StoreOf(string agentId) => new SqliteConversationStore(SqliteConversationStore.DefaultPath(agentId), tokens);
IAgent[] agents =
[
    new PersonalAgent(new SandboxClient(sandboxBase, loggers.CreateLogger<SandboxClient>()), StoreOf("personal"), reasoning),
    new AdministratorAgent(new ToolRegistry(BuiltInTools.All(coreBase, http)), StoreOf("administrator"), reasoning),
];
var registry = new AgentRegistry(agents, "personal");
// Keyed by agent Id, which is how AgentLoop finds the manager to compact after a turn.
var summaries = agents.ToDictionary(a => a.Id,
    a => new SummaryManager(a.Store, http, inferenceBase, modelId, loggers.CreateLogger<SummaryManager>(), tokens));
var loop = new AgentLoop(http, inferenceBase, modelId, new HarmonyDialect(loggers.CreateLogger<HarmonyDialect>()), summaries);

// The scheme is matched case-insensitively and the 7 characters of "Bearer " are cut off; a
// missing header gives an empty string and so null.
string? Bearer(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;

app.MapGet("/health", () => Results.Ok(new { status = "ok", agents = registry.All.Select(a => a.Id), defaultAgent = registry.DefaultAgentId }));

// Unknown agent ids get 404 before any handler runs, which is why the handlers below can assert
// that registry.Get(id) is not null.
var agentApi = app.MapGroup("/agents/{id}").AddEndpointFilter(async (ctx, next) =>
    registry.Get(ctx.HttpContext.Request.RouteValues["id"] as string ?? "") is null ? Results.NotFound() : await next(ctx));

// The request's token cancels the turn if the client goes away.
agentApi.MapPost("/chat", (string id, ChatRequest body, HttpRequest request, CancellationToken ct) =>
    Results.ServerSentEvents(loop.RunTurnAsync(registry.Get(id)!, body.Message, Bearer(request), ct)));

agentApi.MapPost("/chat/confirmation", (string id, ConfirmationRequest body, HttpRequest request, CancellationToken ct) =>
    Results.ServerSentEvents(loop.ResolveConfirmationAsync(registry.Get(id)!, body.Id, body.Approved, Bearer(request), ct)));

agentApi.MapGet("/history", (string id) =>
    Results.Ok(new { messages = registry.Get(id)!.Store.LoadLiveMessages(), summary = registry.Get(id)!.Store.LatestSummary() }));

// Deletes all stored messages, summaries and confirmations, not just the live history.
agentApi.MapPost("/history/clear", (string id) => Results.Ok(new { cleared = registry.Get(id)!.Store.ClearAll() }));

agentApi.MapGet("/pending-confirmations", (string id) => Results.Ok(registry.Get(id)!.Store.ListUnresolvedConfirmations()));

app.Run();

internal sealed record ChatRequest(string Message);

internal sealed record ConfirmationRequest(string Id, bool Approved);
