using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VELTETRA.Capabilities.AI.API.Dialects;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Persistence;

/// <summary>
/// Rolling-summary fold (doc 15). Keeps the resident context
/// bounded by folding the oldest ≈40% of live messages into a
/// summary whenever the live state exceeds the
/// token threshold. The fold is a synchronous secondary call
/// to the inference upstream (rides on capability-trio
/// queueing per doc 14).
///
/// Invoked from the conversation store's <c>FlushIfPending</c>
/// hook so the table update and the fold run as one atomic-ish
/// step — crash recovery per doc 15 (idempotent: if the
/// secondary fails, live messages stay intact).
/// </summary>
public sealed class SummaryManager
{
    private readonly IConversationStore _store;
    private readonly ITokenCounter _tokens;
    private readonly HttpClient _http;
    private readonly string _inferenceBase;
    private readonly string _modelName;
    private readonly ILogger? _logger;

    /// <summary>
    /// Live state target; fold fires when the live total
    /// exceeds this. Doc 15.
    /// </summary>
    public int TokenThreshold { get; init; } = 24000;

    /// <summary>
    /// Fraction of oldest live messages folded in one pass.
    /// 0.4 means the oldest 40% (rounded up) gets folded.
    /// </summary>
    public double FoldFraction { get; init; } = 0.4;

    /// <summary>
    /// Don't fold below this number of live messages — too
    /// little context yet to benefit from summarisation.
    /// </summary>
    public int MinLiveMessages { get; init; } = 6;

    public SummaryManager(
        IConversationStore store,
        HttpClient http,
        string inferenceBase,
        string modelName,
        ILogger? logger = null,
        ITokenCounter? tokenCounter = null)
    {
        _store = store;
        _http = http;
        _inferenceBase = inferenceBase;
        _modelName = modelName;
        _logger = logger;
        _tokens = tokenCounter ?? new HeuristicTokenCounter();
    }

    /// <summary>
    /// Check whether a fold is due; if so, fold and commit.
    /// Best-effort — any failure leaves the live state
    /// untouched so the next call sees the same starting
    /// point. Never throws.
    /// </summary>
    public async Task TryCompactAsync(CancellationToken ct)
    {
        try
        {
            // The fold is due once live tokens reach the threshold; a count equal to
            // TokenThreshold does not return here.
            if (_store.CountLiveTokens() < TokenThreshold) return;

            var live = _store.LoadLiveMessages();
            // Below MinLiveMessages the pass is skipped, so the conversation keeps growing past
            // the threshold until enough messages exist.
            if (live.Count < MinLiveMessages) return;

            // Worked numbers: 10 live messages × 0.4 = 4 folded; 7 × 0.4 = 2.8, which rounds up to
            // 3. Max(1, …) still folds one message when FoldFraction is 0, and Take caps a
            // fraction above 1 at the whole list.
            int foldCount = Math.Max(
                1,
                (int)Math.Ceiling(live.Count * FoldFraction));
            // Take from the front relies on LoadLiveMessages returning the oldest messages first.
            var toFold = live.Take(foldCount).ToList();
            // Everything up to and including this id is covered by the new summary. An empty
            // toFold throws here, and the catch below absorbs it.
            long throughId = toFold[^1].Id;

            var prior = _store.LatestSummary();
            // The prior summary goes into the prompt so the new summary replaces it rather than
            // sitting beside it.
            string? newSummary = await CallSummariseAsync(prior?.Content, toFold, ct);
            if (string.IsNullOrWhiteSpace(newSummary))
            {
                _logger?.LogWarning("[SummaryManager] Summariser returned empty content; skipping fold of {Count} messages.", toFold.Count);
                return;
            }

            int tokenCount = _tokens.Count(newSummary);
            // The summary is inserted before archiving, so messages are never archived unless a
            // summary covering them has already been written.
            _store.InsertSummary(throughId, newSummary!, tokenCount);
            _store.ArchiveMessagesUpTo(throughId);

            _logger?.LogInformation(
                "[SummaryManager] Folded {Count} messages (through id {ThroughId}) into a {Tokens}-token summary.",
                toFold.Count, throughId, tokenCount);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[SummaryManager] Compaction failed; live state unchanged.");
        }
    }

    /// <summary>
    /// The {prior_or_empty} and {messages} placeholders are replaced by name in CallSummariseAsync;
    /// renaming one here means renaming it there too.
    /// </summary>
    private const string PromptTemplate =
        "Produce compressed memory for a long-running conversation between the device operator and the VELTETRA "
        + "Administrator Agent. Preserve user identity, ongoing tasks, decisions, capability state changes, "
        + "unresolved questions. Drop greetings, resolved step-by-step reasoning, arguments already "
        + "reflected in decisions. Aim for <3500 tokens — use multiple paragraphs when the material warrants it.\n\n"
        + "Prior summary: {prior_or_empty}\n"
        + "New messages: {messages}";

    private async Task<string?> CallSummariseAsync(
        string? priorSummary,
        IReadOnlyList<StoredMessage> toFold,
        CancellationToken ct)
    {
        string messagesBlock = FormatMessagesForPrompt(toFold);
        string receivedPrompt = PromptTemplate
            .Replace("{prior_or_empty}", string.IsNullOrWhiteSpace(priorSummary) ? "(none)" : priorSummary)
            .Replace("{messages}", messagesBlock);

        // stream = false so the reply is one JSON document. max_tokens 4000 leaves headroom over
        // the 3500 tokens the prompt asks for.
        string body = JsonSerializer.Serialize(new
        {
            model = _modelName,
            messages = new object[]
            {
                new { role = "system", content = "You produce concise conversational memories." },
                new { role = "user",   content = receivedPrompt },
            },
            stream = false,
            max_tokens = 4000,
            temperature = 0.3,
            repetition_penalty = 1.15,
            repetition_context_size = 256,
        });

        using var req = new HttpRequestMessage(HttpMethod.Post, _inferenceBase + "/v1/chat/completions")
        {
            Content = new System.Net.Http.StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct);
        // A null return makes TryCompactAsync skip the fold, so live messages stay unarchived.
        if (!resp.IsSuccessStatusCode)
        {
            string errBody = await resp.Content.ReadAsStringAsync(ct);
            _logger?.LogWarning("[SummaryManager] Upstream returned {Status}: {Body}", (int)resp.StatusCode, errBody);
            return null;
        }

        string respBody = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(respBody);
            // A missing property or an empty choices array throws inside this try and ends as null
            // rather than reaching the caller.
            string? content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();
            if (content is null) return null;
            return CleanHarmonyFraming(content);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[SummaryManager] Could not parse summariser response.");
            return null;
        }
    }

    /// <summary>
    /// Strip any Harmony channel markup that leaked into the
    /// summariser's response. The prompt asks for plain text,
    /// but defensive cleanup means a slip doesn't land junk
    /// in the live conversational state.
    /// </summary>
    private static string CleanHarmonyFraming(string raw)
    {
        // Plain replies skip the parser and are only trimmed.
        if (!raw.Contains("<|channel|>", StringComparison.Ordinal))
            return raw.Trim();

        var p = new HarmonyParser(null);
        var events = new List<HarmonyEvent>();
        // Flush after Feed so any text the parser still holds at the end of the input is emitted
        // too.
        events.AddRange(p.Feed(raw));
        events.AddRange(p.Flush());
        var sb = new StringBuilder();
        foreach (var ev in events)
        {
            if (ev is ContentChunk cc && cc.Channel == HarmonyChannel.Final)
                sb.Append(cc.Text);
        }
        // When no final-channel text was found, the raw reply is kept instead of an empty summary.
        return sb.Length > 0 ? sb.ToString().Trim() : raw.Trim();
    }

    /// <summary>
    /// Each message becomes one line such as "[assistant (final)] → x: text". The channel part is
    /// dropped when null, and the recipient when null or empty.
    /// </summary>
    private static string FormatMessagesForPrompt(IReadOnlyList<StoredMessage> toFold)
    {
        var sb = new StringBuilder();
        foreach (var m in toFold)
        {
            string ch = m.Channel is null ? "" : $" ({m.Channel})";
            sb.Append('[').Append(m.Role).Append(ch).Append(']');
            if (!string.IsNullOrEmpty(m.Recipient)) sb.Append(" → ").Append(m.Recipient);
            sb.Append(": ").Append(m.Content).Append('\n');
        }
        return sb.ToString();
    }
}
