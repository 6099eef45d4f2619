namespace VELTETRA.Capabilities.AI.API.Dialects.Harmony;

using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

/// <summary>
/// Streaming parser for OpenAI's `harmony` wire format — the same format
/// gpt-oss-120b is trained on. Feed the newly-arrived upstream content
/// after each chunk arrives; the parser accumulates it into its internal
/// state and returns new events.
/// </summary>
/// <remarks>
/// <para>
/// Uses a single accumulating buffer + 1-token lookahead matching to
/// tolerate streaming chunks that split tokens arbitrarily. Detects
/// partial-token prefixes at the tail and holds them until more bytes
/// arrive.
/// </para>
/// <para>
/// Forward-looking: when vLLM gains first-class Harmony support
/// (parser-side --tool-call-parser harmony), this class becomes
/// redundant — vLLM would emit structured events directly. Until
/// then this parser bridges the gap.
/// </para>
/// </remarks>
public sealed class HarmonyParser
{
    // Harmony special tokens
    private const string TokStart = "<|start|>";
    private const string TokEnd = "<|end|>";
    private const string TokMessage = "<|message|>";
    private const string TokChannel = "<|channel|>";
    private const string TokCall = "<|call|>";
    private const string TokReturn = "<|return|>";
    /// <summary>
    /// MaxTokenLen must stay at least the length of the longest token here, or a split token can
    /// leak out as content.
    /// </summary>
    private const string TokConstrain = "<|constrain|>";

    /// <summary>
    /// Longest single Harmony token string. If the buffer ends with a
    /// suffix shorter than this that could be the start of a token, we
    /// hold it back as illegal until more bytes arrive.
    /// </summary>
    private const int MaxTokenLen = 13;  // "<|constrain|>" is 13 chars; "<|end|>" 7

    /// <summary>
    /// Holds upstream text not yet consumed. In Initial it keeps everything, because that text
    /// becomes the answer if no marker ever arrives.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    /// <summary>
    /// Header text consumed so far while InHeader. On the no-&lt;|start|&gt; path it is seeded with
    /// "assistant".
    /// </summary>
    private readonly StringBuilder _headerBuf = new();

    private State _state = State.Initial;
    private HarmonyChannel _currentChannel = HarmonyChannel.Unknown;

    // Optional logger — used for LeniencyD diagnostics. When the parser
    // recovers from a malformed close (e.g. model emits `<|channel|>final
    // <|constrain|>{"msg":"..."}` with no `<|message|>`), the recovery
    // path is invisible to the request without a log seam.
    private readonly ILogger? _logger;

    /// <summary>
    /// Creates a new <see cref="HarmonyParser"/>.
    /// </summary>
    /// <param name="logger">Optional logger used for LeniencyD diagnostics.</param>
    public HarmonyParser(ILogger? logger = null) => this._logger = logger;

    /// <summary>
    /// Feed more content. Appends it to the accumulated upstream content and
    /// returns any new events that can be emitted from it.
    /// </summary>
    /// <param name="text">Newly-arrived upstream content; may be empty.</param>
    /// <returns>Zero or more events emitted this round.</returns>
    public IReadOnlyList<HarmonyEvent> Feed(string text)
    {
        // Null or empty input appends nothing but still runs the state machine over what is
        // already buffered.
        if (!string.IsNullOrEmpty(text)) {
            this._buffer.Append(text);
        }

        // The loop ends because each handler returns true only after it consumed text or changed
        // state. A pass with nothing left to do returns false.
        List<HarmonyEvent> events = [];

        // Advance while possible. Each TryAdvance call may consume bytes
        // from the buffer and emit zero or more events. Loop continues
        // until the state machine can't make further progress.
        while (this.TryAdvance(events)) {
            // No-op loop body; TryAdvance does all the work.
        }

        return events;
    }

    /// <summary>
    /// Call when the upstream stream has ended. Flushes pending state:
    /// if we were inside a message, emit whatever content is buffered
    /// as the final chunk (the model didn't emit <c>&lt;|end|&gt;</c>),
    /// recovering from <c>&lt;|channel|&gt;final &lt;|constrain|&gt;{json}</c>
    /// with no <c>&lt;|message|&gt;</c> by unwrapping the JSON envelope
    /// into plain-text content.
    /// </summary>
    /// <returns>Zero or more events emitted at flush time.</returns>
    public IReadOnlyList<HarmonyEvent> Flush()
    {
        List<HarmonyEvent> events = [];

        // Any held-back partial-token tail goes out as content here. No HeaderEnd is emitted,
        // because no close token was seen.
        if (this._state == State.InMessage && this._buffer.Length > 0) {
            events.Add(new ContentChunk(this._currentChannel, this._buffer.ToString()));
        }
        else if (this._state == State.Initial && this._buffer.Length > 0) {
            // No Harmony marker at all: the bare text is the answer.
            events.Add(new HeaderStart("assistant", HarmonyChannel.Final, null, null));
            events.Add(new ContentChunk(HarmonyChannel.Final, this._buffer.ToString()));
        }
        else if (this._state == State.InHeader) {
            // Header never reached `<|message|>`; the model may have
            // closed with the LeniencyD malformation
            // `<|channel|>final <|constrain|>{json}` and no message body.
            // Try to recover the envelope before dropping the buffer.
            this.TryRecoverFinalChannelJson(events);
        }

        // Text left in BetweenMessages, or in an unrecovered header, is dropped. The reset lets
        // the same instance parse a new stream.
        this._buffer.Clear();
        this._headerBuf.Clear();
        this._state = State.Initial;
        this._currentChannel = HarmonyChannel.Unknown;
        return events;
    }

    /// <summary>
    /// Conservative recovery for the LeniencyD malformation:
    /// `&lt;|channel|&gt;final &lt;|constrain|&gt;{...}` with
    /// no `&lt;|message|&gt;`. Detect and extract the JSON object payload:
    ///   1. If the JSON carries an answer-bearing key (see
    ///      <see cref="AnswerBearingKeys"/>) whose value is a string, emit
    ///      that string as plain text content on the final channel. This is
    ///      the common case under `structured-output` mode.
    ///   2. Otherwise emit the whole JSON object as final-channel content.
    /// When the payload isn't a parseable JSON object after
    /// `final &lt;|constrain|&gt;`, leave the buffer untouched.
    /// </summary>
    /// <param name="events">Event list the parser will return from Flush.</param>
    private void TryRecoverFinalChannelJson(List<HarmonyEvent> events)
    {
        // Header bytes first, then the unconsumed tail, so the text is back in stream order.
        string combined = this._headerBuf.ToString() + this._buffer.ToString();

        // Header envelope is `<|channel|>final <|constrain|>{...}` — no
        // <|message|> token before the JSON. Search the combined header
        // buffer + buffer for `<|channel|>final <|constrain|>{` to decide
        // whether recovery applies. Case-sensitive: `Final` is not the
        // channel name.
        int chIdx = combined.IndexOf(TokChannel, StringComparison.Ordinal);
        if (chIdx < 0) {
            return;
        }

        // Only the first <|channel|> and the first <|constrain|> after it are considered.
        string afterChannel = combined[(chIdx + TokChannel.Length)..];
        int cIdx = afterChannel.IndexOf(TokConstrain, StringComparison.Ordinal);
        if (cIdx < 0) {
            return;
        }

        // Trim lets "final " with surrounding spaces match, but the comparison stays exact and
        // case-sensitive.
        string channelName = afterChannel[..cIdx].Trim();
        if (!string.Equals(channelName, "final", StringComparison.Ordinal)) {
            return;
        }

        // The payload must start with '{' once trimmed; anything else leaves recovery without
        // emitting events.
        string afterConstrain = afterChannel[(cIdx + TokConstrain.Length)..].Trim();
        if (afterConstrain.Length == 0 || afterConstrain[0] != '{') {
            return;
        }

        // Find matching close brace by depth. Honours JSON string escapes
        // (`\"`) and bracket-char-inside-string (we only count `{`/`}`
        // outside string literals).
        int jsonEnd = HarmonyParser.FindMatchingCloseBrace(afterConstrain);
        if (jsonEnd < 0) {
            return;
        }

        // Text after the matching brace is ignored. For example, "{"a":1} tail" keeps only
        // "{"a":1}".
        string jsonSpan = afterConstrain[..(jsonEnd + 1)];

        // Unwrap:
        //   (1) Structured-output envelope `{"<name>": "<msg>"}`.
        //   (2) Anything else: the raw JSON object is emitted as-is.
        string? unwrappedText = null;
        // Brace balancing does not prove valid JSON, so a parse failure returns with no events and
        // Flush then drops the header.
        try {
            using JsonDocument doc = JsonDocument.Parse(jsonSpan);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) {
                // Pattern (1): answer-bearing key wins over structural
                // keys (name/arguments). Under harmony's structured-
                // output mode the model emits e.g. `{"commentary":"..."}`
                // — that's an answer envelope, not a tool call. The
                // structural-skip only matters when reasoning models
                // emit BOTH (`{"name":"widget_x","arguments":{...}}`),
                // where the answer-bearing key is still the right pick
                // since name+arguments are tool-call metadata.
                foreach (string key in HarmonyParser.AnswerBearingKeys) {
                    // A listed key whose value is not a string is skipped, and the next key is
                    // tried.
                    if (doc.RootElement.TryGetProperty(key, out JsonElement v)
                        && v.ValueKind == JsonValueKind.String) {
                        unwrappedText = v.GetString();

                        break;
                    }
                }

                // Pattern (2): no answer-bearing key — keep the whole object.
                if (unwrappedText is null) {
                    // The original text of the span is emitted, not a re-serialised form.
                    unwrappedText = jsonSpan;
                }
            }
        }
        catch (JsonException) {
            return;
        }

        // A matching key with an empty string value ends recovery here. It does not fall back to
        // the whole object.
        if (string.IsNullOrEmpty(unwrappedText)) {
            return;
        }

        if (this._logger is not null) {
            // The doubled braces are literal braces in the message template; single braces would
            // be read as a placeholder.
            this._logger.LogWarning("[HarmonyParser] LeniencyD recovered final-channel JSON envelope: " +
                "extracted {Length} chars from `<|channel|>final <|constrain|>{{...}}` malformation. " +
                "Model misused <|constrain|> on the final channel; recovery emitted the " +
                "JSON value as plain text.", unwrappedText.Length);
        }

        // Emit the recovered value as final-channel content.
        events.Add(new HeaderStart("assistant", HarmonyChannel.Final, null, null));
        events.Add(new ContentChunk(HarmonyChannel.Final, unwrappedText));
        // Return status closes the synthesised message, so consumers see a complete start, content
        // and end sequence.
        events.Add(new HeaderEnd(HarmonyChannel.Final, HarmonyStatus.Return));
    }

    /// <summary>
    /// Scan an already-trimmed-by-callers JSON-shaped string for the
    /// matching close <c>}</c> of the opening <c>{</c> at index 0. Honours
    /// string literals (so <c>{"a":"{not-a-brace}"}</c> parses correctly)
    /// and backslash escapes inside strings. Returns -1 if the input does
    /// not contain a balanced object at index 0.
    /// </summary>
    /// <param name="s">Trimmed string beginning with <c>{</c>.</param>
    /// <returns>
    /// Index of the matching close brace, or -1 when no balanced close
    /// is found before the end of <paramref name="s"/>.
    /// </returns>
    private static int FindMatchingCloseBrace(string s)
    {
        // Depth counts only braces outside string literals; brackets are not tracked.
        int depth = 0;
        bool inString = false;
        bool escape = false;

        for (int i = 0; i < s.Length; i++) {
            char c = s[i];

            // The character after a backslash inside a string is skipped, so \" does not end the
            // string.
            if (escape) {
                escape = false;

                continue;
            }

            if (inString) {
                switch (c) {
                    case '\\':
                        escape = true;

                        break;
                    case '"':
                        inString = false;

                        break;
                }

                continue;
            }

            switch (c) {
                case '"':
                    inString = true;

                    break;
                case '{':
                    depth++;

                    break;
                case '}':
                    // Example: for {"a":"}"} this returns 8, because the brace at index 6 is
                    // inside a string.
                    if (--depth == 0) {
                        return i;
                    }

                    break;
            }
        }

        // Reached when the input ends inside a string or with open braces.
        return -1;
    }

    /// <summary>
    /// Any other state value makes no progress, so the Feed loop stops.
    /// </summary>
    private bool TryAdvance(List<HarmonyEvent> events) => this._state switch
    {
        State.Initial => this.AdvanceInitial(events),
        State.BetweenMessages => this.AdvanceBetween(events),
        State.InHeader => this.AdvanceHeader(events),
        State.InMessage => this.AdvanceMessage(events),
        _ => false,
    };

    /// <summary>
    /// Initial state: skip any leading garbage until we find a valid opening
    /// token. Per Harmony spec `&lt;|start|&gt;` is the canonical opener, but
    /// gpt-oss-120b is known to drop `&lt;|start|&gt;` on assistant messages
    /// in some generation paths. When we encounter
    /// `&lt;|channel|&gt;` first we transition directly to InHeader and treat
    /// the header as `assistant &lt;channel&gt;` so the rest of the flow is
    /// identical.
    /// </summary>
    /// <param name="events">Event accumulator (not written in this state).</param>
    /// <returns>True if a token was consumed and state advanced; false when awaiting more input.</returns>
    private bool AdvanceInitial(List<HarmonyEvent> events)
    {
        string buf = this._buffer.ToString();

        // Both openers are searched across the whole buffer, and the earlier one wins. Initial
        // keeps all text, so a token split across chunks is found once its remainder arrives.
        int startIdx = buf.IndexOf(TokStart, StringComparison.Ordinal);
        int chanIdx = buf.IndexOf(TokChannel, StringComparison.Ordinal);
        int tokenIdx;
        int tokenStart;

        if (startIdx >= 0 && (chanIdx < 0 || startIdx < chanIdx)) {
            tokenIdx = 0;
            tokenStart = startIdx;
        }
        else if (chanIdx >= 0) {
            tokenIdx = 1;
            tokenStart = chanIdx;
        }
        else {
            // Neither token present — hold the text and wait: it is dropped
            // when an opening token follows, and is the answer if none does.
            return false;
        }

        if (tokenIdx == 0) {
            // Junk before <|start|> is dropped together with the token itself.
            this._buffer.Remove(0, tokenStart + TokStart.Length);
            this._headerBuf.Clear();
            this._state = State.InHeader;
        }
        else {
            // `<|channel|>` without `<|start|>` — consume the junk prefix
            // up to and including no explicit end token; then seed the
            // channel header with `assistant` so the downstream parser
            // sees identical structure to the `<|start|>assistant<|channel|>`
            // variant.
            if (tokenStart > 0) {
                // Only the junk is removed. <|channel|> stays in the buffer so ParseHeader can
                // split on it. Example: "xx<|channel|>final<|message|>hi" gives the header
                // "assistant<|channel|>final".
                this._buffer.Remove(0, tokenStart);
            }

            this._headerBuf.Clear();
            _ = this._headerBuf.Append("assistant");
            this._state = State.InHeader;
        }

        return true;
    }

    /// <summary>
    /// State.BetweenMessages handler: scan for the next <c>&lt;|start|&gt;</c>, dropping bytes that
    /// aren't valid layout. Emits no event (BetweenMessages is layout-only) — the matched
    /// <c>&lt;|start|&gt;</c> is consumed and the state transitions to InHeader for the next message.
    /// </summary>
    private bool AdvanceBetween(List<HarmonyEvent> events)
    {
        string buf = this._buffer.ToString();

        int startIdx = buf.IndexOf(TokStart, StringComparison.Ordinal);
        // No <|start|> yet: text before a possible partial token is discarded. Text between
        // messages is never emitted.
        if (startIdx < 0) {
            // Tail-protect for partial `<|start|>`.
            int tail = HarmonyParser.PossiblePartialTokenStart(buf);
            // With no partial token, tail equals the length and the whole buffer goes. For
            // "abc<|st", tail is 3 and "<|st" is kept.
            if (tail > 0) {
                this._buffer.Remove(0, tail);
            }
            else if (buf.Length > 0 && tail == 0 && buf.Length > HarmonyParser.MaxTokenLen) {
                this._buffer.Remove(0, buf.Length - HarmonyParser.MaxTokenLen);
            }

            return false;
        }

        // Removes any junk before <|start|> together with the token.
        this._buffer.Remove(0, startIdx + TokStart.Length);
        this._headerBuf.Clear();
        this._state = State.InHeader;
        return true;
    }

    /// <summary>
    /// State.InHeader handler: accumulates header bytes until the next <c>&lt;|message|&gt;</c>
    /// terminator appears. No event until the message token arrives; then role/channel/recipient/
    /// constrain are parsed out and a single <c>HeaderStart</c> event fires. Transitions to
    /// InMessage.
    /// </summary>
    private bool AdvanceHeader(List<HarmonyEvent> events)
    {
        string buf = this._buffer.ToString();

        // Header terminator is `<|message|>`. May appear split across
        // chunks so we look for it specifically rather than assuming
        // header is one chunk.
        int msgIdx = buf.IndexOf(TokMessage, StringComparison.Ordinal);
        // Until <|message|> arrives, header text moves into _headerBuf, except for a possible
        // partial token at the tail.
        if (msgIdx < 0) {
            // Append the whole buffer to header accumulator (minus any
            // possible partial token at tail).
            int tail = HarmonyParser.PossiblePartialTokenStart(buf);
            // Header is plain text — safe to consume everything up to
            // the partial-token prefix.
            int consumeUntil = tail == buf.Length ? buf.Length : tail;
            if (consumeUntil > 0) {
                _ = this._headerBuf.Append(buf, 0, consumeUntil);
                this._buffer.Remove(0, consumeUntil);
                // True only while text remains after the move. The next pass then finds that text
                // is all held prefix and returns false.
                return consumeUntil > 0 && this._buffer.Length > 0;
            }

            return false;
        }

        // Full header available.
        _ = this._headerBuf.Append(buf, 0, msgIdx);
        this._buffer.Remove(0, msgIdx + TokMessage.Length);

        (string role, HarmonyChannel channel, string? recipient, string? constrain) = HarmonyParser.ParseHeader(this._headerBuf.ToString());
        this._currentChannel = channel;
        events.Add(new HeaderStart(role, channel, recipient, constrain));
        this._headerBuf.Clear();
        this._state = State.InMessage;
        return true;
    }

    /// <summary>
    /// State.InMessage handler: streams content bytes until a boundary token (<c>&lt;|end|&gt;</c>,
    /// <c>&lt;|call|&gt;</c>, <c>&lt;|return|&gt;</c>) appears. Content before the boundary surfaces as a
    /// single <c>ContentChunk</c>; the boundary itself emits <c>HeaderEnd</c> with the corresponding
    /// status. Holds back any tail bytes that could be the start of a partial boundary token until
    /// the next chunk resolves the ambiguity.
    /// </summary>
    private bool AdvanceMessage(List<HarmonyEvent> events)
    {
        string buf = this._buffer.ToString();

        // Look for earliest boundary.
        int earliest = -1;
        HarmonyStatus status = HarmonyStatus.Normal;
        string matchedToken = "";

        // The earliest position wins, not the list order. The close tokens differ at their third
        // character, so two can never match at the same index.
        foreach ((string tok, HarmonyStatus st) in HarmonyParser.Boundaries) {
            int idx = buf.IndexOf(tok, StringComparison.Ordinal);
            if (idx >= 0 && (earliest < 0 || idx < earliest)) {
                earliest = idx;
                status = st;
                matchedToken = tok;
            }
        }

        if (earliest >= 0) {
            // Emit content up to the boundary as a final content chunk.
            if (earliest > 0) {
                // A boundary at index 0 emits HeaderEnd with no ContentChunk.
                events.Add(new ContentChunk(this._currentChannel, buf[..earliest]));
            }

            events.Add(new HeaderEnd(this._currentChannel, status));
            this._buffer.Remove(0, earliest + matchedToken.Length);
            // From here only <|start|> opens the next message.
            this._state = State.BetweenMessages;
            this._currentChannel = HarmonyChannel.Unknown;
            return true;
        }

        // No boundary found yet. Emit content up to any possible partial
        // token prefix; hold the tail.
        int tail = HarmonyParser.PossiblePartialTokenStart(buf);
        // Covers both an empty buffer and a buffer that is entirely a possible token prefix.
        if (tail == 0) {
            return false;  // buffer is entirely partial-token prefix; wait for more
        }

        if (tail == buf.Length) {
            // No partial token at the tail — the whole buffer is content.
            events.Add(new ContentChunk(this._currentChannel, buf));
            this._buffer.Clear();
            return true;
        }

        // Example: "Hello <|e" emits "Hello " and holds "<|e". It returns false because a further
        // pass would only find that held prefix.
        events.Add(new ContentChunk(this._currentChannel, buf[..tail]));
        this._buffer.Remove(0, tail);
        return false;
    }

    // ------- helpers -------------------------------------------------------

    /// <summary>
    /// Returns the index in <paramref name="buf"/> at which a possible partial
    /// Harmony token begins, looking only at the last <see cref="MaxTokenLen"/>
    /// chars. Returns the buffer length when no such prefix exists, and 0 for
    /// an empty buffer.
    /// </summary>
    private static int PossiblePartialTokenStart(string buf)
    {
        if (buf.Length == 0) {
            return 0;
        }

        // Only the last MaxTokenLen chars are checked, since a partial token is always shorter
        // than that. A lone trailing '<' matches every token. A complete token inside the window
        // also counts, so it is held too.
        for (int i = Math.Max(0, buf.Length - HarmonyParser.MaxTokenLen); i < buf.Length; i++) {
            if (HarmonyParser.IsTokenPrefix(buf.AsSpan(i))) {
                return i;
            }
        }

        return buf.Length;
    }

    /// <summary>
    /// True when <paramref name="tail"/> agrees with any Harmony token over their
    /// common length.
    /// </summary>
    private static bool IsTokenPrefix(ReadOnlySpan<char> tail) =>
        HarmonyParser.StartsWithPrefixOf(tail, TokStart)
        || HarmonyParser.StartsWithPrefixOf(tail, TokEnd)
        || HarmonyParser.StartsWithPrefixOf(tail, TokMessage)
        || HarmonyParser.StartsWithPrefixOf(tail, TokChannel)
        || HarmonyParser.StartsWithPrefixOf(tail, TokCall)
        || HarmonyParser.StartsWithPrefixOf(tail, TokReturn)
        || HarmonyParser.StartsWithPrefixOf(tail, TokConstrain);

    /// <summary>
    /// Compares <paramref name="tail"/> and <paramref name="token"/> over the
    /// shorter of their two lengths.
    /// </summary>
    private static bool StartsWithPrefixOf(ReadOnlySpan<char> tail, string token)
    {
        // A tail shorter than the token is a prefix test. A longer tail matches only if the whole
        // token sits at its start.
        int common = Math.Min(tail.Length, token.Length);

        for (int i = 0; i < common; i++) {
            if (tail[i] != token[i]) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Splits an accumulated header (everything between the opener and
    /// <c>&lt;|message|&gt;</c>) into role, channel, recipient and constrain.
    /// </summary>
    private static (string role, HarmonyChannel channel, string? recipient, string? constrain) ParseHeader(string header)
    {
        // Splits on the first <|channel|> only. Without one, the whole header is the role side.
        int chIdx = header.IndexOf(TokChannel, StringComparison.Ordinal);
        string rolePart;
        string channelPart;

        if (chIdx < 0) {
            rolePart = header;
            channelPart = "";
        }
        else {
            rolePart = header[..chIdx];
            channelPart = header[(chIdx + TokChannel.Length)..];
        }

        (string role, string? roleRecipient) = HarmonyParser.ExtractToRecipient(rolePart);
        (string channelText, string? channelRecipient) = HarmonyParser.ExtractToRecipient(channelPart);

        // A ` to=` on the role side wins over one on the channel side.
        string? recipient = roleRecipient ?? channelRecipient;
        string? constrain = null;

        // Text after <|constrain|> becomes the constrain value. Whitespace alone is treated as no
        // constrain.
        int cIdx = channelText.IndexOf(TokConstrain, StringComparison.Ordinal);
        if (cIdx >= 0) {
            constrain = channelText[(cIdx + TokConstrain.Length)..].Trim();
            channelText = channelText[..cIdx];
            if (constrain.Length == 0) {
                constrain = null;
            }
        }

        // Drop anything from a stray special token onwards.
        string channelName = channelText.Trim();
        // Example: "final<|foo" becomes "final".
        int junkIdx = channelName.IndexOf("<|", StringComparison.Ordinal);
        if (junkIdx >= 0) {
            channelName = channelName[..junkIdx].Trim();
        }

        HarmonyChannel channel = channelName.Length == 0 && chIdx < 0
            ? HarmonyChannel.Unknown
            : HarmonyParser.ParseChannelName(channelName);

        // `commentary json` style: known channel name followed by a bare
        // constrain word when a recipient is present.
        if (channel == HarmonyChannel.Unknown && recipient is not null && channelName.IndexOf(' ') >= 0) {
            string[] parts = channelName.Split(' ', 2);
            HarmonyChannel leading = HarmonyParser.ParseChannelName(parts[0].Trim());
            if (leading != HarmonyChannel.Unknown) {
                channel = leading;
                if (constrain is null && parts.Length > 1) {
                    string rest = parts[1].Trim();
                    if (rest.Length > 0) {
                        constrain = rest;
                    }
                }
            }
        }

        // `<|constrain|>functions.x` with no ` to=`: the constrain slot
        // actually named the recipient.
        if (recipient is null && constrain is not null && constrain.StartsWith("functions.", StringComparison.Ordinal)) {
            // Example: "<|constrain|>functions.lookup" with no ` to=` gives recipient
            // functions.lookup and constrain "json".
            recipient = constrain;
            constrain = "json";
        }

        // Only the role is trimmed here; the recipient was trimmed during extraction.
        return (role.Trim(), channel, recipient, constrain);
    }

    /// <summary>
    /// Pulls a ` to=&lt;name&gt;` recipient out of a header segment. Returns the
    /// segment with the recipient removed, and the recipient (null when absent
    /// or empty).
    /// </summary>
    private static (string rest, string? recipient) ExtractToRecipient(string segment)
    {
        // The leading space is required, so "to=" at the very start of a segment is not matched.
        // Only the first occurrence is handled.
        const string ToMarker = " to=";

        int toIdx = segment.IndexOf(ToMarker, StringComparison.Ordinal);
        if (toIdx < 0) {
            return (segment, null);
        }

        string before = segment[..toIdx];
        string after = segment[(toIdx + ToMarker.Length)..];

        int end = 0;
        // The name stops at the first character outside [A-Za-z0-9_.].
        while (end < after.Length && HarmonyParser.IsToolNameChar(after[end])) {
            end++;
        }

        string name = after[..end].Trim();
        string remainder = after[end..];

        // Example: "commentary to=functions.x json" gives ("commentary json", "functions.x").
        return (before + remainder, name.Length == 0 ? null : name);
    }

    private static bool IsToolNameChar(char c) =>
        c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '.';

    /// <summary>
    /// Exact, case-sensitive match. An empty name or an unknown name gives Unknown.
    /// </summary>
    private static HarmonyChannel ParseChannelName(string name) => name switch
    {
        "analysis" => HarmonyChannel.Analysis,
        "commentary" => HarmonyChannel.Commentary,
        "final" => HarmonyChannel.Final,
        _ => HarmonyChannel.Unknown,
    };

    /// <summary>
    /// Ordered list of Harmony close-token → terminal status pairs.
    /// </summary>
    private static readonly (string token, HarmonyStatus status)[] Boundaries =
    [
        (TokEnd, HarmonyStatus.Normal),
        (TokCall, HarmonyStatus.Call),
        (TokReturn, HarmonyStatus.Return),
    ];

    /// <summary>
    /// JSON keys that, when present at the top level of a LeniencyD-
    /// recovered object, indicate the content is the answer-bearing
    /// field for a structured-output envelope. Order is preference —
    /// <c>commentary</c>/<c>message</c>/<c>text</c>/<c>answer</c>/<c>response</c>/
    /// <c>content</c> are the conventional keys harmony emits, with
    /// <c>commentary</c> dominating because it's the harmony
    /// OutputMessageChannel enum's <c>final</c>-channel equivalent under
    /// structured output. When none matches, the whole JSON object is emitted.
    /// </summary>
    private static readonly string[] AnswerBearingKeys =
    [
        "commentary",
        "message",
        "text",
        "answer",
        "response",
        "content",
    ];

    /// <summary>
    /// Parser state machine — tracks whether we're waiting for a message start, parsing a header,
    /// or streaming message content.
    /// </summary>
    private enum State
    {
        /// <summary>Waiting for opening <c>&lt;|start|&gt;</c> — drop leading garbage.</summary>
        Initial,

        /// <summary>Between messages — only <c>&lt;|start|&gt;</c> is valid.</summary>
        BetweenMessages,

        /// <summary>Accumulating header bytes — waiting for <c>&lt;|message|&gt;</c>.</summary>
        InHeader,

        /// <summary>Streaming content bytes — boundaries terminate.</summary>
        InMessage,
    }
}
