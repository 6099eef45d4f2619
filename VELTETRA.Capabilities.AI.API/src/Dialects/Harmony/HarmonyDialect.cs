using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace VELTETRA.Capabilities.AI.API.Dialects.Harmony;

/// <summary>
/// Model dialect for OpenAI's open-weights gpt-oss family (20B / 120B) — and
/// any other model that emits the Harmony format. Parses Harmony's
/// channel-tagged tokens (<c>&lt;|start|&gt;&lt;|channel|&gt;&lt;|message|&gt;…&lt;|end|&gt;</c>)
/// across potentially arbitrary chunk boundaries and translates them into
/// <see cref="ModelStreamEvent"/> events.
///
/// <para><b>Channel mapping.</b> Harmony emits three significant channels per
/// response:</para>
/// <list type="bullet">
///   <item><description><c>analysis</c> — chain-of-thought, internal only.
///   Surfaced as <see cref="ReasoningChunk"/>; never routed to the user. The
///   chat-service buffers until the next stage so the model's mid-turn
///   self-talk doesn't bleed into the captain's bubble.</description></item>
///   <item><description><c>final</c> — the user-facing answer.
///   Surfaced as <see cref="AssistantContentChunk"/>; rendered live.</description></item>
///   <item><description><c>commentary</c> — may carry one of two payloads:
///   (a) <b>user-facing preamble</b> ("We need to call…", "Let's gather…")
///   emitted alongside the answer; (b) a <b>tool-call header</b>
///   (<c>to=functions.X</c>) followed by JSON args. The dialect inspects the
///   recipient at <c>HeaderEnd</c>: present → tool call; absent → preamble.</description></item>
/// </list>
///
/// <para><b>Tool-call output shape.</b> The dialect normalises Harmony's
/// operational form (recipient carried in the header) into the
/// <c>AssistantContent = null + ToolCalls = [...]</c> shape from Plane Law
/// §3.6/§3.7.3. Picking the operational form (not the data form) is
/// deliberate: gpt-oss's Harmony training converges on emitting via the
/// header recipient, and asking the model to produce structured
/// <c>tool_calls</c> instead is out-of-distribution and collapses to
/// self-conscious commentary loops.</para>
///
/// <para><b>Stop sequences.</b>
/// The dialect asks the server to stop at <c>&lt;|call|&gt;</c> and
/// <c>&lt;|return|&gt;</c>. The HarmonyParser reports channel closes as
/// <see cref="HeaderEnd"/> events, which the translator turns into tool
/// calls, preambles or answer completion.</para>
///
/// <para><b>Diagnostic logging.</b> When constructed with an
/// <see cref="ILogger"/>, the dialect logs each delta.content fragment at
/// Trace level and the parser state at stream end at Debug level — needed
/// when working out what the model actually put on the wire.</para>
/// </summary>
public sealed class HarmonyDialect : IModelDialect
{
    private readonly ILogger<HarmonyDialect>? _logger;

    public HarmonyDialect(ILogger<HarmonyDialect>? logger = null)
    {
        _logger = logger;
    }

    public string Id => "harmony";

    /// <summary>
    /// Wire-level stops at the Harmony call and return control tokens.
    /// </summary>
    public IReadOnlyList<string> StopSequences { get; } = new[] { "<|call|>", "<|return|>" };

    public async IAsyncEnumerable<ModelStreamEvent> Parse(
        Stream upstream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // leaveOpen keeps the upstream stream for the caller to dispose. BOM detection is off, so
        // the text is read as UTF-8.
        using var reader = new StreamReader(upstream, Encoding.UTF8, false, bufferSize: -1, leaveOpen: true);
        var parser = new HarmonyParser(_logger);
        var translator = new Translator(_logger);

        // Diagnostic accumulators — captured for the stream-end log so we can
        // see how the model finished without slamming the log on every delta.
        var tail       = new StringBuilder();
        string? finish = null;
        int frames     = 0;
        int totalChars = 0;

        while (true)
        {
            // The input is read as server-sent events, one line at a time.
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null) break;
            // Blank separators and any line that is not "data:", such as comments or event names,
            // are skipped.
            if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal)) continue;

            // "data:" is five characters and leading spaces are trimmed. Example: "data: {...}"
            // gives "{...}".
            var payload = line.AsSpan(5).TrimStart();
            // [DONE] ends reading, but the parser is still flushed and the translator finalized
            // below.
            if (payload.SequenceEqual("[DONE]".AsSpan())) break;

            var json = payload.ToString();
            var (delta, finishReason) = TryExtractDeltaAndFinish(json);
            // The last finish_reason seen is kept, even from frames without content.
            if (finishReason is not null) finish = finishReason;
            // Empty deltas are neither counted nor fed to the parser.
            if (string.IsNullOrEmpty(delta)) continue;

            frames++;
            totalChars += delta.Length;
            // The tail keeps the last 256 chars. Example: with 200 held and a 100-char delta, the
            // first 44 are removed, leaving 256.
            if (delta.Length >= 256) { tail.Clear(); tail.Append(delta, delta.Length - 256, 256); }
            else
            {
                if (tail.Length + delta.Length > 256) tail.Remove(0, tail.Length + delta.Length - 256);
                tail.Append(delta);
            }

            // Per-frame trace, escaped so newlines/control characters are
            // visible. Only allocates the escaped string when Trace is on.
            if (_logger is not null && _logger.IsEnabled(LogLevel.Trace))
            {
                var escaped = delta.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                _logger.LogTrace("[HarmonyDialect] frame#{Frame} delta={Delta}", frames, escaped);
            }

            // The parser may hold text across chunk boundaries. Events are passed on as soon as
            // the parser yields them.
            foreach (var hevt in parser.Feed(delta))
                foreach (var stream in translator.Translate(hevt))
                    yield return stream;
        }

        // Flush emits whatever the parser still holds once the input ends.
        foreach (var hevt in parser.Flush())
            foreach (var stream in translator.Translate(hevt))
                yield return stream;

        var tailStr = tail.ToString().Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        _logger?.LogDebug(
            "[HarmonyDialect] stream-end: finish_reason={FinishReason} frames={Frames} totalChars={TotalChars} parserState={ParserState} tail={Tail}",
            finish ?? "none", frames, totalChars, translator.DiagnosticState, tailStr);

        // This runs after Flush so the translator has seen every parser event before the
        // stream-end backstop decides.
        foreach (var stream in translator.FinalizeOnStreamEnd())
            yield return stream;
    }

    /// <summary>
    /// Pulls both the text delta and the optional <c>finish_reason</c> from
    /// a chat-completions SSE payload in one parse. <c>finish_reason</c> is
    /// logged only; the model's own stop signal is not consulted.
    /// </summary>
    private static (string? Delta, string? FinishReason) TryExtractDeltaAndFinish(string sseJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(sseJson);
            // Frames without choices give no delta and no finish_reason.
            if (!doc.RootElement.TryGetProperty("choices", out var choices)) return (null, null);
            if (choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0) return (null, null);
            // Only the first choice is read.
            var choice = choices[0];

            string? finish = null;
            if (choice.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                finish = fr.GetString();

            if (!choice.TryGetProperty("delta", out var delta)) return (null, finish);
            if (!delta.TryGetProperty("content", out var content)) return (null, finish);
            return (content.ValueKind == JsonValueKind.String ? content.GetString() : null, finish);
        }
        catch (JsonException)
        {
            // A frame that is not valid JSON is skipped; it does not end the stream.
            return (null, null);
        }
    }

    /// <summary>
    /// Text-delta-only variant of <see cref="TryExtractDeltaAndFinish"/>.
    /// </summary>
    private static string? TryExtractDelta(string sseJson)
        => TryExtractDeltaAndFinish(sseJson).Delta;

    /// <summary>
    /// Maps Harmony events to <see cref="ModelStreamEvent"/>s. Stateless
    /// across tool-call boundaries — each commentary block accumulates in
    /// its own buffer and emits exactly one event at <c>HeaderEnd</c>.
    /// The dialect does NOT track "have I emitted a tool call yet?".
    /// </summary>
    private sealed class Translator
    {
        /// <summary>
        /// One Translator serves one Parse call. Its buffers carry state across events within that
        /// stream.
        /// </summary>
        private readonly ILogger? _logger;
        private readonly StringBuilder _commentaryBuf = new();
        private string? _commentaryRecipient;
        private HarmonyChannel _currentChannel;

        // Preamble buffer — user-facing commentary the model emitted before
        // any tool call. Accumulated across CommentaryDelta/FinalDelta events
        // (gpt-oss conflates them when it omits channel tags) and flushed at
        // HeaderEnd(Normal/Return) so the AM bubble shows the model's
        // narration-of-approach ("We need to gather the registry of
        // capabilities…") rather than an empty answer_blocked sentinel.
        // Belt-and-suspenders: the system prompt discourages this text;
        // this buffer is the client-side prescription when the model ignores
        // the instruction.
        private readonly StringBuilder _preambleBuf = new();

        // Set true when we observe a HeaderEnd for a completed channel. False
        // throughout the stream means the model never closed any channel —
        // either truncated mid-stream, or it emitted bare text with no Harmony
        // markers at all. In either case, text we've buffered as "Final" is
        // the answer and must be flushed as an AnswerComplete at stream end.
        private bool _sawExplicitBoundary = false;

        public Translator(ILogger? logger) { _logger = logger; }

        /// <summary>
        /// Single-line state summary used by the dialect's stream-end log.
        /// </summary>
        public string DiagnosticState
            => $"channel={_currentChannel} recipient={_commentaryRecipient ?? "none"} " +
               $"boundarySeen={_sawExplicitBoundary} commentaryBuf={_commentaryBuf.Length}";

        public IEnumerable<ModelStreamEvent> Translate(HarmonyEvent evt)
        {
            switch (evt)
            {
                // This case must come before the general HeaderStart case, which would drop the
                // recipient.
                case HeaderStart hs when hs.Channel == HarmonyChannel.Commentary:
                    _logger?.LogTrace(
                        "[Translator] HeaderStart channel=Commentary recipient={Recipient} constrain={Constrain} role={Role}",
                        hs.Recipient ?? "none", hs.Constrain ?? "none", hs.Role);
                    _currentChannel = HarmonyChannel.Commentary;
                    // Each header clears the boundary flag, so FinalizeOnStreamEnd judges only the
                    // last segment.
                    _sawExplicitBoundary = false;
                    _commentaryRecipient = hs.Recipient;
                    _commentaryBuf.Clear();
                    _preambleBuf.Clear();
                    break;

                // Non-commentary headers never keep a recipient, so only a commentary block can
                // produce a tool call.
                case HeaderStart hs:
                    _logger?.LogTrace(
                        "[Translator] HeaderStart channel={Channel} recipient={Recipient} constrain={Constrain} role={Role}",
                        hs.Channel, hs.Recipient ?? "none", hs.Constrain ?? "none", hs.Role);
                    _currentChannel = hs.Channel;
                    _sawExplicitBoundary = false;
                    // Reset all accumulators on every header start. Reasoning
                    // and Final have no buffer at all, but they DO emit deltas
                    // out to the wire — a truncated prior segment that never
                    // closed must not leak into the new one.
                    _commentaryBuf.Clear();
                    _preambleBuf.Clear();
                    _commentaryRecipient = null;
                    break;

                case ContentChunk cc:
                    switch (cc.Channel)
                    {
                        case HarmonyChannel.Analysis:
                            // AgentLoop ignores ReasoningChunk, so analysis text never reaches the
                            // stored conversation.
                            yield return new ReasoningChunk(cc.Text);
                            break;
                        case HarmonyChannel.Final:
                            // Final text goes out at once and is never buffered. Later stages must
                            // not emit it again.
                            yield return new AssistantContentChunk(cc.Text);
                            break;
                        case HarmonyChannel.Commentary:
                            // Two regimes after gpt-oss template-flip resilience:
                            //   (a) Tool-call commentary — has a recipient.
                            //       Accumulate to _commentaryBuf for the args
                            //       JSON. Do NOT emit deltas (bubble stays clean).
                            //   (b) Preamble commentary — no recipient. Model is
                            //       narrating its intent; captain should see it.
                            //       Accumulate in _preambleBuf and flush on
                            //       HeaderEnd as AssistantPreambleChunk.
                            if (_commentaryRecipient is null)
                                _preambleBuf.Append(cc.Text);
                            else
                                _commentaryBuf.Append(cc.Text);
                            break;
                        // Unknown channel: text outside any header. Drop —
                        // it wasn't policy-routed and we have no home for it.
                    }
                    break;

                case HeaderEnd he:
                    // After any close, FinalizeOnStreamEnd no longer treats an open Final channel
                    // as unfinished.
                    _sawExplicitBoundary = true;

                    // Two close paths per the Harmony edge-case table:
                    //   Status=Call   → <|call|>, in-turn tool dispatch
                    //   Status=Return → <|return|>, end of turn
                    // Both close the commentary channel the parser is
                    // currently inside. When the recipient was absent
                    // (prose-as-commentary case), the close emits the
                    // buffered text as AssistantPreambleChunk instead of a
                    // ToolCallProposed — chat-service then persists it
                    // verbatim as the [A] turn's content, so the captain
                    // sees the model's narration-of-approach rather than
                    // the no_answer_produced sentinel.
                    if (he.Status == HarmonyStatus.Call)
                    {
                        _logger?.LogTrace("[Translator] HeaderEnd channel={Channel} status=Call", he.Channel);
                        // A block with a recipient yields its tool call. A block without one goes
                        // through tool-call recovery, then catalogue recovery, then preamble.
                        foreach (var it in CloseCommentaryWithRecovery()) yield return it;
                    }
                    else if (he.Status == HarmonyStatus.Return)
                    {
                        _logger?.LogTrace("[Translator] HeaderEnd channel={Channel} status=Return", he.Channel);

                        // Channel-agnostic close: gpt-oss occasionally emits
                        // <|return|>Ready.<|return|> with no preceding
                        // <|channel|> tag (template-level corruption observed
                        // 2026-05-17). The parser's _currentChannel might
                        // already be Final, Commentary, or Unknown by the time
                        // this HeaderEnd arrives — handle all three.

                        _sawExplicitBoundary = true;   // For the empty-response backstop logic

                        // Return on a Final or Unknown channel skips straight to AnswerComplete
                        // below.
                        if (_currentChannel == HarmonyChannel.Commentary)
                        {
                            // A tool-call header closed by <|return|> is
                            // dispatched as <|call|> would, not answered.
                            if (_commentaryRecipient is not null)
                            {
                                foreach (var it in CloseCommentaryWithRecovery()) yield return it;
                                // yield break skips the AnswerComplete below, so the tool call is
                                // the only terminal event AgentLoop sees.
                                yield break;
                            }

                            // Pattern D: commentary-channel close. Try the
                            // tool-call recovery shape first, then the
                            // catalogue shape, then fall through to plain
                            // preamble. Each writes to a strict JSON shape
                            // the chat-service knows to parse as a tool
                            // invocation OR catalogue listing.
                            var recovered = TryRecoverPreambleAsToolCall();
                            if (recovered is not null)
                            {
                                ResetCommentaryState();
                                yield return recovered;
                                yield break;
                            }

                            var catalog = TryRecoverPreambleAsToolCatalog();
                            if (catalog is not null)
                            {
                                ResetCommentaryState();
                                foreach (var it in catalog) yield return it;
                                yield break;
                            }

                            // A plain preamble is flushed and then followed by AnswerComplete. A
                            // preamble-only reply therefore ends the round with whatever final
                            // text already streamed.
                            foreach (var it in FlushPreambleAsChunks()) yield return it;
                        }

                        // Final / Unknown / Commentary: all end-of-turn.
                        // The parser's own buffer already accumulated the
                        // answer; we just mark it complete and reset state
                        // so a subsequent stream-end doesn't double-flush.
                        _currentChannel = HarmonyChannel.Unknown;
                        // AgentLoop stops reading the stream at this event.
                        yield return new AnswerComplete();
                        yield break;
                    }
                    else  // Normal — model emitted <|end|> mid-turn, between channels
                    {
                        _logger?.LogTrace("[Translator] HeaderEnd channel={Channel} status=Normal", he.Channel);
                        _sawExplicitBoundary = true;

                        // A block with a recipient closed by <|end|> emits nothing here. Its
                        // recipient and args stay buffered until the next header clears them, or
                        // until stream end emits the call.
                        if (_currentChannel == HarmonyChannel.Commentary)
                        {
                            // Same recovery dance as the call / return paths.
                            // We can flush buffered commentary text mid-turn
                            // without waiting for the stream to end.
                            var recovered = TryRecoverPreambleAsToolCall();
                            if (recovered is not null)
                            {
                                ResetCommentaryState();
                                yield return recovered;
                                yield break;
                            }

                            var catalog = TryRecoverPreambleAsToolCatalog();
                            if (catalog is not null)
                            {
                                ResetCommentaryState();
                                foreach (var it in catalog) yield return it;
                                yield break;
                            }

                            foreach (var it in FlushPreambleAsChunks()) yield return it;
                        }

                        // With the channel Unknown, FinalizeOnStreamEnd skips both its
                        // commentary-preamble and open-Final branches for this block.
                        _currentChannel = HarmonyChannel.Unknown;
                    }
                    break;
            }
        }

        /// <summary>
        /// Closes the commentary channel emitting either a recovered tool
        /// call, a recovered preamble, or nothing — in that precedence:
        ///   1. If a tool recipient was observed, emit ToolCallProposed.
        ///   2. Else if the preamble buffer parses as a complete
        ///      <c>{"name":"X","arguments":...}</c> JSON object (some
        ///      Harmony templates flip the command into the channel
        ///      message body), recover the recipient from the <c>name</c>
        ///      field, retroactively install it on the recipient slot, and
        ///      emit ToolCallProposed with the parsed <c>arguments</c>.
        ///   3. Else flush the preamble buffer as an AssistantPreambleChunk.
        ///
        /// <para><b>Why recovery is safe for this project.</b> This plane is
        /// the sole author of both the model's system prompt and its tool
        /// schema. We control the vocabulary on both sides of the wire, so
        /// when we see <c>'{"name":"X","arguments":{...}}'</c> in commentary
        /// and the name matches a tool we registered, the mapping "this JSON
        /// is a tool invocation" is unambiguous — there's no namespace
        /// collision with arbitrary model vocabulary. The recovery is
        /// allow-listed by tool name (chat-service rejects unregistered
        /// names), so a model emitting unexpected JSON never reaches a
        /// capability adapter.</para>
        /// </summary>
        private IEnumerable<ModelStreamEvent> CloseCommentaryWithRecovery()
        {
            // Inner shape: emit recovered tool call OR preamble fall-through.
            // No hardcoded happy path — recovery only fires when no recipient
            // was set (function-call template flip), preserving the normal
            // recipient + JSON-message Harmony shape unchanged.
            if (_commentaryRecipient is null)
            {
                // Tool-call recovery first, then catalogue recovery, then
                // plain preamble fall-through.
                var toolCall = TryRecoverPreambleAsToolCall();

                if (toolCall is not null)
                {
                    ResetCommentaryState();
                    yield return toolCall;
                    yield break;
                }

                var catalog = TryRecoverPreambleAsToolCatalog();
                if (catalog is not null)
                {
                    ResetCommentaryState();
                    foreach (var it in catalog) yield return it;
                    yield break;
                }

                foreach (var it in FlushPreambleAsChunks()) yield return it;
            }

            // This is reached either with a recipient, or after a plain preamble flush. In the
            // second case TryEmitToolCall returns null and only the reset happens.
            var evt = TryEmitToolCall();
            ResetCommentaryState();
            if (evt is not null) yield return evt;
        }

        /// <summary>
        /// The channel is set to Unknown so that FinalizeOnStreamEnd does not act again on a block
        /// that already emitted.
        /// </summary>
        private void ResetCommentaryState()
        {
            _commentaryBuf.Clear();
            _preambleBuf.Clear();
            _commentaryRecipient = null;
            _currentChannel = HarmonyChannel.Unknown;
        }

        /// <summary>
        /// Yields one <see cref="AssistantPreambleChunk"/> containing the
        /// buffered preamble text and clears the buffer, so repeated
        /// FlushPreambleAsChunks calls don't duplicate content.
        /// </summary>
        private IEnumerable<ModelStreamEvent> FlushPreambleAsChunks()
        {
            if (_preambleBuf.Length > 0)
            {
                yield return new AssistantPreambleChunk(_preambleBuf.ToString());
                // The clear runs only when enumeration resumes past the yield.
                _preambleBuf.Clear();
            }
        }

        /// <summary>
        /// Terminal emit for the stream end. Three cases:
        ///   (a) Open tool-call commentary with a recipient + buffered args →
        ///       emit ToolCallProposed.
        ///   (b) Open commentary with NO recipient but buffered preamble
        ///       (flipped-command truncation: Pattern A — model emitted
        ///       natural-language preamble and then ran out of tokens
        ///       mid-channel) → flush as AssistantPreambleChunk so the
        ///       captain sees the model's narration rather than the
        ///       empty_terminal_after_handoff sentinel.
        ///   (c) Open FINAL channel with no boundary seen (same Pattern A,
        ///       just on the answer channel) → emit AnswerComplete.
        /// </summary>
        public IEnumerable<ModelStreamEvent> FinalizeOnStreamEnd()
        {
            // A recipient wins over everything: truncated args still go through TryEmitToolCall,
            // and invalid JSON becomes StreamClosed. A Final block closed by <|end|> already has
            // channel Unknown, so it gets no AnswerComplete here, and AgentLoop treats the ended
            // stream as a final answer.
            if (_commentaryRecipient is not null)
            {
                var evt = TryEmitToolCall();
                _commentaryBuf.Clear();
                _commentaryRecipient = null;
                if (evt is not null) yield return evt;
            }
            else if (_currentChannel == HarmonyChannel.Commentary && _preambleBuf.Length > 0)
            {
                // Flipped-command recovery on the truncated path — same
                // dance as CloseCommentaryWithRecovery, just fired from the
                // stream-end backstop instead of a HeaderEnd event. If a
                // truncated response had its tool call wrapped in
                // {"name":..., "arguments":...}, the captain still gets the
                // tool dispatch. Pattern D catalogue recovery handles
                // truncated catalogue listings analogously.
                var toolCall = TryRecoverPreambleAsToolCall();
                if (toolCall is not null)
                {
                    ResetCommentaryState();
                    yield return toolCall;
                }
                else
                {
                    var catalog = TryRecoverPreambleAsToolCatalog();
                    if (catalog is not null)
                    {
                        ResetCommentaryState();
                        foreach (var it in catalog) yield return it;
                    }
                    else
                    {
                        foreach (var it in FlushPreambleAsChunks()) yield return it;
                    }
                }
            }
            else if (_currentChannel == HarmonyChannel.Final && !_sawExplicitBoundary)
            {
                // Final-channel response that never closed. The content
                // deltas were already emitted as they arrived — dialect must
                // NOT re-emit them. AnswerComplete signals "no tool call coming."
                yield return new AnswerComplete();
            }
        }

        /// <summary>
        /// Pattern D recovery — detects a tool-catalogue listing inside the
        /// commentary preamble and reroutes it as (a) an
        /// AssistantContentChunk holding a bullet list of the listed IDs,
        /// (b) an AnswerComplete.
        ///
        /// <para><b>The shape Pattern D solves.</b> gpt-oss sometimes answers
        /// "What tools do you have?" not by writing a prose list, but by
        /// emitting an OpenAI-Functions-convention catalogue inside its
        /// commentary channel:
        /// <code>
        ///   {"functions":["capabilities.catalog.view","capabilities.read_file"],"catalog":...}
        /// </code>
        /// That JSON is exactly what capabilities.catalog.view would have
        /// returned if AM had called it. Three things would otherwise go
        /// wrong if we let it through:</para>
        /// <list type="number">
        ///   <item><description>It leaks to the captain's bubble as a raw
        ///   curly-brace blob — visually broken chat.</description></item>
        ///   <item><description>It poisons the prior_content handoff at the
        ///   next phase with the same blob, biasing the model toward more
        ///   of the same shape.</description></item>
        ///   <item><description>The catalog data is correct — purely a
        ///   presentation/shape mismatch — but chat-service would have to
        ///   special-case it anywhere it cared about the tool list.</description></item>
        /// </list>
        ///
        /// <para><b>What we do.</b> We only fire when the JSON has one of
        /// the keys {<c>functions</c>, <c>tools</c>, <c>capabilities</c>,
        /// <c>commands</c>} (checked in that order) holding a non-empty
        /// array of string IDs. The first such key wins and its IDs are
        /// written out as a bullet list.</para>
        ///
        /// <para><b>Why we don't simply translate to our canonical
        /// <c>{"tools":[{name:..., description:..., parameters:{}}]}</c>.</b>
        /// This plane is the model's only conversational contact with the
        /// world (Plane Law §3) and the model itself is a <i>black box</i>
        /// we cannot prompt-engineer past. Its Harmony training is opaque
        /// data shared by all gpt-oss checkpoints. The only honest
        /// mechanisms we have for cooperating with that opaque shape are
        /// (i) repairing the wire output to the canonical form before
        /// anything downstream sees it, and (ii) reading the
        /// commentary-channel state machine for forced routing wins
        /// (recipient slot precedence, header-token shape). Pattern D is
        /// (i) — repair the MODEL→USER WIRE.</para>
        /// </summary>
        private IReadOnlyList<ModelStreamEvent>? TryRecoverPreambleAsToolCatalog()
        {
            // Only text that begins with '{' after trimming is parsed, so prose preambles skip the
            // JSON parse.
            if (_preambleBuf.Length == 0) return null;
            var text = _preambleBuf.ToString().Trim();
            if (text.Length == 0 || text[0] != '{') return null;

            string?              catalogKey = null;     // which canonical key fired
            var                  formatted  = new StringBuilder();
            int                  toolCount  = 0;

            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

                // The first key holding at least one usable ID wins. Example:
                // {"functions":[],"tools":["a","b"]} gives "* a\n* b\n" from "tools".
                foreach (var key in CatalogKeys)
                {
                    if (!doc.RootElement.TryGetProperty(key, out var v)) continue;
                    if (v.ValueKind != JsonValueKind.Array) continue;

                    foreach (var item in v.EnumerateArray())
                    {
                        // Non-string and blank items are skipped. ["a", 3, " "] yields one entry.
                        if (item.ValueKind != JsonValueKind.String) continue;
                        var id = item.GetString();
                        if (string.IsNullOrWhiteSpace(id)) continue;
                        formatted.Append("* ").Append(id).Append('\n');
                        toolCount++;
                    }

                    if (toolCount > 0) { catalogKey = key; break; }
                    formatted.Clear();   // empty list under this key, try next
                }
            }
            catch (JsonException) { return null; }

            // AnswerComplete comes last, so AgentLoop takes the bullet list as the round's final
            // answer text.
            if (catalogKey is null || toolCount == 0) return null;

            _logger?.LogWarning(
                "[HarmonyDialect] Pattern E recovered tool catalog: {Count} entries " +
                "from `{{\"{Key}\":[...]}}`. Model emitted OpenAI-Functions catalog " +
                "shape in commentary-no-recipient instead of a user-facing bullet list.",
                toolCount, catalogKey);

            // Surface the catalog as ONE chunk (the entire catalog appears
            // at once) followed by AnswerComplete.
            return new ModelStreamEvent[]
            {
                new AssistantContentChunk(formatted.ToString()),
                new AnswerComplete(),
            };
        }

        /// <summary>
        /// Pattern E recovery — detects a tool call inside the commentary
        /// preamble (flipped-command body shape) and reroutes it as the
        /// canonical ToolCallProposed.
        ///
        /// <para><b>Why this fires.</b> Some Harmony templates flip the command
        /// into the commentary message body when no tool-call constraint is
        /// present. Instead of the canonical
        /// <c>&lt;|channel|&gt;commentary to=functions.X&lt;|message|&gt;{"ARGS"}&lt;|call|&gt;</c>
        /// (recipient + separate JSON message body), we observe the body is
        /// the WRAPPED form
        /// <c>{"name":"X","arguments":{"ARGS"}}</c> — and no recipient is
        /// set anywhere. Without recovery, we'd emit AssistantPreambleChunk
        /// with the raw JSON text and chat-service's HasAssistantContent
        /// gate would hide it from the captain.</para>
        ///
        /// <para><b>Safety.</b> Only fires if ALL hold:</para>
        /// <list type="number">
        ///   <item>The buffer parses as a complete JSON object.</item>
        ///   <item>The object has a string <c>name</c> field and a
        ///         non-null <c>arguments</c> field.</item>
        /// </list>
        /// <para>chat-service then validates the recovered name against the
        /// ToolCatalog allow-list (rejecting unregistered names with the
        /// same "Unknown tool" path the post-translation route check at
        /// ChatCompletionsEndpoint.cs already enforces). The end-to-end
        /// envelope is therefore the same as for the canonical shape —
        /// a registered tool name + an arguments payload — so no
        /// downstream code has to special-case recovery.</para>
        /// </summary>
        private ModelStreamEvent? TryRecoverPreambleAsToolCall()
        {
            if (_preambleBuf.Length == 0) return null;
            var text = _preambleBuf.ToString().Trim();
            if (text.Length == 0 || text[0] != '{') return null;

            string        recoveredName;
            JsonElement   recoveredArgs;
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
                // This needs a non-blank string name and an "arguments" property. A JSON null in
                // arguments is accepted and becomes {} below.
                if (!doc.RootElement.TryGetProperty("name", out var nameProp)) return null;
                if (nameProp.ValueKind != JsonValueKind.String) return null;
                recoveredName = nameProp.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(recoveredName)) return null;
                if (!doc.RootElement.TryGetProperty("arguments", out var argsProp)) return null;
                // The element is cloned because the document is disposed at the end of the using
                // scope.
                recoveredArgs = argsProp.Clone();
            }
            catch (JsonException)
            {
                return null;
            }

            // Retroactive recipient install — the existing precedence rule
            // (body-token first, header fallback) now finds the recipient
            // we just recovered, so the normal tool-call emission path
            // produces a canonical ResponseObject. Mutation lives in the
            // dialect because the buffer contents are dialect-local.
            _commentaryRecipient = recoveredName.StartsWith("functions.", StringComparison.Ordinal)
                ? recoveredName
                : "functions." + recoveredName;
            // The recipient now carries the prefix, for example "read_file" gives
            // "functions.read_file". The buffer is rebuilt from the recovered args only.
            _commentaryBuf.Clear();
            // Arguments may already be a JSON object/array, or could be a
            // string-wrapped object (some templates double-encode). Take
            // whichever shape it arrived in; TryEmitToolCall parses both.
            if (recoveredArgs.ValueKind == JsonValueKind.Object ||
                recoveredArgs.ValueKind == JsonValueKind.Array)
            {
                _commentaryBuf.Append(recoveredArgs.GetRawText());
            }
            else if (recoveredArgs.ValueKind == JsonValueKind.String)
            {
                // String args are taken as their decoded text, so "{\"a\":1}" becomes {"a":1}. A
                // string that is not JSON makes TryEmitToolCall return StreamClosed.
                _commentaryBuf.Append(recoveredArgs.GetString() ?? "{}");
            }
            else
            {
                // Numbers, booleans and null become {}.
                _commentaryBuf.Append("{}");
            }

            _logger?.LogWarning(
                "[HarmonyDialect] Recovered OpenAI-format tool call from commentary preamble (name={Name})",
                recoveredName);

            // The recipient and buffer are left set here. Every caller resets them right after a
            // non-null result.
            return TryEmitToolCall();
        }

        /// <summary>
        /// Strips the OpenAI-convention <c>functions.</c> namespace prefix
        /// from Harmony's <c>to=functions.{name}</c> recipient so the tool
        /// name we expose downstream matches what
        /// <c>McpToolTranslator</c> emitted on the outbound tools array.
        /// </summary>
        private ModelStreamEvent? TryEmitToolCall()
        {
            if (_commentaryRecipient is null) return null;

            var toolName = StripFunctionsPrefix(_commentaryRecipient);
            // "functions." strips to "" and is caught by the blank test. "functions" has no dot,
            // is not stripped, and is caught by the second test.
            if (string.IsNullOrWhiteSpace(toolName) ||
                string.Equals(toolName, "functions", StringComparison.Ordinal))
            {
                // Edge case 3 / 9 from the table: explicit <|call|> with no
                // recipient, or only the "functions" namespace prefix.
                // Emit AnswerComplete instead of a tool call.
                _logger?.LogWarning(
                    "[HarmonyDialect] Discarding malformed tool-call header (recipient='{Recipient}'); falling through to empty-response handling.",
                    _commentaryRecipient);
                return new AnswerComplete();
            }

            var argsText = _commentaryBuf.ToString().Trim();
            JsonElement argsElement;
            try
            {
                // Empty args become {}. The clone outlives the disposed document.
                using var doc = JsonDocument.Parse(argsText.Length == 0 ? "{}" : argsText);
                argsElement = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // Edge case 1: invalid JSON. Close stream cleanly so the
                // caller doesn't hang waiting for an unreadable event.
                return new StreamClosed($"malformed tool-call args from '{_commentaryRecipient}'");
            }

            // The name is passed without the prefix, for example "read_file", which is the form
            // AgentLoop looks up.
            return new ToolCallProposed(toolName, argsElement);
        }

        private static string StripFunctionsPrefix(string recipient)
        {
            // OpenAI/Harmony convention: tool recipients are
            // "functions.{tool_name}". Strip the prefix when present so
            // the tool name returned to the caller matches the one we
            // sent them in the outbound tools array.
            const string prefix = "functions.";
            // The comparison is ordinal, so "Functions.x" keeps its prefix.
            return recipient.StartsWith(prefix, StringComparison.Ordinal)
                ? recipient[prefix.Length..]
                : recipient;
        }

        /// <summary>
        /// OpenAI-Functions catalogue keys, in detection-precedence order.
        /// </summary>
        private static readonly string[] CatalogKeys = new[]
        {
            "functions", "tools", "capabilities", "commands"
        };
    }
}
