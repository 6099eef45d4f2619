/*
 * Drives a chat turn as a stream of TurnEvents for the caller to forward. RunTurnAsync stores the
 * user message and ResolveConfirmationAsync stores a pending call's outcome. Both then hand off to
 * RunRoundsAsync, which renders the stored history each round, reads dialect events until one ends
 * the round, and then answers, pauses on a destructive call, or runs the tool and loops. The
 * agent's store is the only state rounds share, and compaction runs once the rounds stop.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using VELTETRA.Capabilities.AI.API.Dialects;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;
using VELTETRA.Capabilities.AI.API.Persistence;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// What a turn tells the client: <c>content</c> (answer text as it arrives), <c>preamble</c>,
/// <c>tool</c> (a tool ran), <c>confirmation</c> (a destructive call waits for the user),
/// <c>done</c> (the final text) or <c>error</c>.
/// </summary>
public sealed record TurnEvent(string Type, string? Text = null, string? Tool = null, string? Id = null);

/// <summary>
/// Runs one agent turn: renders the prompt, streams inference through the dialect, runs the
/// proposed tools (destructive ones wait for the user's confirmation), persists every message
/// and folds old history into a summary afterwards.
/// </summary>
public sealed class AgentLoop
{
    /// <summary>What the system and developer messages of every turn are rendered from.</summary>
    public sealed record AgentPromptConfig(string Identity, string Instructions, string ReasoningLevel, string KnowledgeCutoff);

    /// <summary>
    /// Tool results are stored with this prefix on their role, and tool calls with it on their
    /// recipient; RenderMessages strips it again, so "functions.read_file" becomes "read_file".
    /// </summary>
    private const string FunctionsPrefix = "functions.";

    private readonly HttpClient _http;
    private readonly string _inferenceBase;
    private readonly string _modelId;
    private readonly IModelDialect _dialect;
    private readonly IReadOnlyDictionary<string, SummaryManager> _summaries;
    private readonly IDeveloperResponseClassifier? _classifier;

    /// <summary>Inference rounds (tool calls) allowed in one turn.</summary>
    public int MaxRounds { get; init; } = 8;

    /// <summary>
    /// summariesByAgentId is looked up by IAgent.Id; an agent without an entry is never compacted.
    /// </summary>
    public AgentLoop(HttpClient http, string inferenceBase, string modelId, IModelDialect dialect,
        IReadOnlyDictionary<string, SummaryManager> summariesByAgentId, IDeveloperResponseClassifier? classifier = null)
    {
        _http = http;
        _inferenceBase = inferenceBase;
        _modelId = modelId;
        _dialect = dialect;
        _summaries = summariesByAgentId;
        _classifier = classifier;
    }

    public async IAsyncEnumerable<TurnEvent> RunTurnAsync(IAgent agent, string message, string? userBearerToken,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Stored before the rounds start so the first rendered prompt ends with it; the SQLite
        // store keeps the empty channel as NULL.
        agent.Store.AppendMessage("user", "", null, message);
        await foreach (var e in RunRoundsAsync(agent, userBearerToken, [], ct)) yield return e;
    }

    /// <summary>Runs (approved) or refuses a pending destructive call, then continues the turn.</summary>
    public async IAsyncEnumerable<TurnEvent> ResolveConfirmationAsync(IAgent agent, string confirmationId, bool approved,
        string? userBearerToken, [EnumeratorCancellation] CancellationToken ct)
    {
        var pending = agent.Store.GetPendingConfirmation(confirmationId);
        // A resolved row is refused too, so the same confirmation id cannot run its tool twice.
        if (pending is null || pending.Resolved)
        {
            yield return new TurnEvent("error", $"No pending confirmation '{confirmationId}'.");
            yield break;
        }

        // Marked resolved before the tool runs, so a repeated request while it runs also gets the
        // error above.
        agent.Store.ResolveConfirmation(confirmationId, approved);
        // The stored arguments are the raw JSON text of the proposed call; a decline becomes a
        // failed result that the model reads as the tool's answer.
        var result = approved
            ? await ExecuteAsync(agent, pending.ToolName, JsonDocument.Parse(pending.ArgumentsJson).RootElement, userBearerToken, ct)
            : new ToolExecutionResult(false, "{}", 0, "The user declined this action.");
        yield return Record(agent, pending.ToolName, result);
        // The round count restarts here, and the classifier learns only of the tool just approved,
        // not of tools run before the pause.
        await foreach (var e in RunRoundsAsync(agent, userBearerToken, approved ? [pending.ToolName] : [], ct)) yield return e;
    }

    /// <summary>
    /// toolsCalled collects the tools run in this turn for the classifier; rounds end in an answer,
    /// an error, a confirmation pause or the round limit.
    /// </summary>
    private async IAsyncEnumerable<TurnEvent> RunRoundsAsync(IAgent agent, string? userBearerToken, List<string> toolsCalled,
        [EnumeratorCancellation] CancellationToken ct)
    {
        for (var round = 0; ; round++)
        {
            // Checked before opening a stream, so with MaxRounds 8, rounds 0 to 7 may reach the
            // model and round 8 reports the limit.
            if (round == MaxRounds)
            {
                yield return new TurnEvent("error", $"Stopped after {MaxRounds} inference rounds in one turn.");
                break;
            }

            var (upstream, error) = await OpenStreamAsync(agent, ct);
            if (upstream is null)
            {
                yield return new TurnEvent("error", error);
                break;
            }

            var answer = new StringBuilder();
            string? preamble = null;
            ToolCallProposed? call = null;
            await using (upstream)
            {
                await foreach (var e in _dialect.Parse(upstream, ct))
                {
                    // Reasoning chunks match no branch, so they are neither shown nor stored.
                    if (e is AssistantContentChunk c)
                    {
                        answer.Append(c.Text);
                        yield return new TurnEvent("content", c.Text);
                    }
                    else if (e is AssistantPreambleChunk p)
                    {
                        preamble = p.Text.Trim();
                        agent.Store.AppendMessage("assistant", "commentary", null, preamble);
                        yield return new TurnEvent("preamble", preamble);
                    }
                    else if (e is StreamClosed s) error = s.Reason;
                    else if (e is ToolCallProposed t) call = t;
                    // Stops reading at the first tool call, so at most one tool runs per round; a
                    // stream ending without any of these events is treated as a plain answer.
                    if (e is AnswerComplete or StreamClosed or ToolCallProposed) break;
                }
            }

            if (error is not null)
            {
                yield return new TurnEvent("error", error);
                break;
            }

            if (call is null)
            {
                var text = answer.ToString();
                // The marker goes only on the stored and done text; the content events already
                // sent carry the bare text.
                if (_classifier?.IsDeveloperMode(text, toolsCalled) == true) text = DeveloperResponseMarker.MarkerPrefix + text;
                agent.Store.AppendMessage("assistant", "final", null, text);
                yield return new TurnEvent("done", text);
                break;
            }

            var args = call.Args.GetRawText();
            // The call is stored before it is confirmed or run, so its result comes after it in
            // history; RenderMessages turns it into a tool_calls message.
            agent.Store.AppendMessage("assistant", "commentary", FunctionsPrefix + call.ToolName, args);
            // An unknown tool has no category, so it skips confirmation and ExecuteAsync reports
            // it as unknown.
            if (agent.Tools.FindByName(call.ToolName)?.Category == ToolCategory.Destructive)
            {
                var pending = new StoredPendingConfirmation(Guid.NewGuid().ToString("N"), call.ToolName, args,
                    preamble ?? $"Run {call.ToolName}.", DateTime.UtcNow);
                agent.Store.InsertPendingConfirmation(pending);
                yield return new TurnEvent("confirmation", pending.Explanation, call.ToolName, pending.Id);
                break;
            }

            var result = await ExecuteAsync(agent, call.ToolName, call.Args, userBearerToken, ct);
            toolsCalled.Add(call.ToolName);
            yield return Record(agent, call.ToolName, result);
        }

        // Runs after every break above, including errors and confirmation pauses, so a summary may
        // fold history before the next turn.
        if (_summaries.TryGetValue(agent.Id, out var summaries)) await summaries.TryCompactAsync(ct);
    }

    /// <summary>
    /// A tool missing from the registry gives a failed result with status 0 instead of an
    /// exception, and the model reads the error.
    /// </summary>
    private static Task<ToolExecutionResult> ExecuteAsync(IAgent agent, string toolName, JsonElement args, string? userBearerToken, CancellationToken ct) =>
        agent.Tools.FindByName(toolName)?.ExecuteAsync(args, userBearerToken, ct)
        ?? Task.FromResult(new ToolExecutionResult(false, "{}", 0, $"Unknown tool: {toolName}"));

    /// <summary>Stores a tool's result as the tool's message and reports it.</summary>
    private static TurnEvent Record(IAgent agent, string toolName, ToolExecutionResult result)
    {
        // A failed result is stored as JSON such as {"error":"The user declined this action."}; a
        // successful body is stored verbatim.
        var content = result.Ok ? result.Body : JsonSerializer.Serialize(new { error = result.Error });
        agent.Store.AppendMessage(FunctionsPrefix + toolName, "commentary", "assistant", content);
        return new TurnEvent("tool", content, toolName);
    }

    private async Task<(Stream? Upstream, string? Error)> OpenStreamAsync(IAgent agent, CancellationToken ct)
    {
        // Renders the full live history on every round; streaming is on and the dialect's stop
        // sequences end generation.
        var body = JsonSerializer.Serialize(new
        {
            model = _modelId,
            messages = RenderMessages(agent),
            chat_template_kwargs = new { model_identity = agent.PromptConfig.Identity, reasoning_effort = agent.PromptConfig.ReasoningLevel },
            stream = true,
            stop = _dialect.StopSequences,
            max_tokens = 4096,
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, _inferenceBase + "/v1/chat/completions")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        try
        {
            // ResponseHeadersRead returns once headers arrive, so tokens can be parsed as they
            // stream; the caller owns and disposes the returned stream.
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (resp.IsSuccessStatusCode) return (await resp.Content.ReadAsStreamAsync(ct), null);
            return (null, $"Inference returned HTTP {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync(ct)}");
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException becomes an error here; cancellation and other exceptions
            // propagate to the caller.
            return (null, $"Inference unreachable: {ex.Message}");
        }
    }

    /// <summary>
    /// The developer message (with the latest summary) first, then the live messages. The server's gpt-oss chat
    /// template renders the system message (identity, knowledge cutoff, date, reasoning level) from
    /// chat_template_kwargs and reads the developer text from the first message only.
    /// </summary>
    private static List<object> RenderMessages(IAgent agent)
    {
        var p = agent.PromptConfig;
        // Instructions and tool schemas form the developer text; the latest summary, if any, is
        // appended to it rather than sent as its own message.
        var developer = HarmonyPromptBuilder.BuildDeveloperMessage(p.Instructions, agent.Tools.Schemas);
        if (agent.Store.LatestSummary() is { } summary)
            developer += "\n\n# Summary of the earlier conversation\n\n" + summary.Content;

        var messages = new List<object> { new { role = "developer", content = developer } };
        // A fold can archive a tool call and leave its result: the template refuses a result without its call.
        foreach (var m in agent.Store.LoadLiveMessages().SkipWhile(m => m.Role.StartsWith(FunctionsPrefix)))
        {
            // Assistant rows with a recipient become tool_calls with the prefix stripped, and
            // prefixed roles become tool messages; all others, preambles included, keep role and
            // content and drop the channel.
            messages.Add(m switch
            {
                { Role: "assistant", Recipient: { } to } => new
                {
                    role = "assistant",
                    tool_calls = new[] { new { type = "function", function = new { name = to[FunctionsPrefix.Length..], arguments = m.Content } } },
                },
                _ when m.Role.StartsWith(FunctionsPrefix) => new { role = "tool", name = m.Role[FunctionsPrefix.Length..], content = m.Content },
                _ => (object)new { role = m.Role, content = m.Content },
            });
        }
        return messages;
    }
}
