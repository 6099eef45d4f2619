using Microsoft.ML.Tokenizers;

namespace VELTETRA.Capabilities.AI.API.Persistence;

/// <summary>
/// Token-count abstraction. Two implementations live in this
/// file: a heuristic (3.5 chars ≈ 1 token, English conversational)
/// for tests / scratch, and <see cref="TiktokenCounter"/> wrapping
/// the tiktoken BPE ranking for a named model (gpt-4o by default,
/// a reasonable proxy for gpt-oss).
///
/// Used by <see cref="SummaryManager"/> to pick a 40% fold of
/// the oldest live messages once the live state crosses a
/// configured token threshold.
/// </summary>
public interface ITokenCounter
{
    /// <summary>Approximate or exact token count for the given text.</summary>
    int Count(string text);

    /// <summary>Short name for diagnostic logging.</summary>
    string Name { get; }
}

/// <summary>
/// Char-as-token-proxy: 3.5 chars ≈ 1 English conversational
/// token. Use when you don't care about exactness.
/// </summary>
public sealed class HeuristicTokenCounter : ITokenCounter
{
    public string Name => "heuristic-3.5cpt";

    public int Count(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Worked numbers: 10 chars / 3.5 = 2.86, rounded up to 3; 7 chars gives exactly 2. Null or
        // empty text gives 0.
        return (int)Math.Ceiling(text.Length / 3.5);
    }
}

/// <summary>
/// <see cref="TiktokenTokenizer"/> wrapper for a named model's encoding.
/// </summary>
public sealed class TiktokenCounter : ITokenCounter
{
    private readonly TiktokenTokenizer _tokenizer;

    public string Name { get; }

    /// <summary>
    /// Load the gpt-4o encoder from
    /// Microsoft.ML.Tokenizers. Cache the instance behind a
    /// Lazy&lt;T&gt; if you call Count() often.
    /// </summary>
    public static TiktokenCounter ForGptOss() => new TiktokenCounter("gpt-4o");

    public TiktokenCounter(string modelName)
    {
        // Loading the encoding happens once per instance, so reuse one counter instead of building
        // one per call. For "gpt-4o" the Name becomes "tiktoken-gpt-4o".
        _tokenizer = TiktokenTokenizer.CreateForModel(modelName);
        Name = $"tiktoken-{modelName}";
    }

    public int Count(string text)
    {
        // Null or empty text returns 0 without calling the tokenizer, matching the heuristic
        // counter.
        if (string.IsNullOrEmpty(text)) return 0;
        return _tokenizer.CountTokens(text, considerNormalization: true);
    }
}
