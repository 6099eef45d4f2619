using System.Collections.Generic;

namespace VELTETRA.Capabilities.AI.API.Dialects;

/// <summary>
/// Per-model serialization contract. One dialect per model family. Each dialect owns
/// its stop sequences and the parsing of raw upstream output into <see cref="ModelStreamEvent"/>s.
/// </summary>
public interface IModelDialect
{
    /// <summary>Short, stable identifier (e.g. "harmony", "chatml").</summary>
    string Id { get; }

    /// <summary>
    /// Token text values that signal end-of-generation in this dialect's output.
    /// </summary>
    IReadOnlyList<string> StopSequences { get; }

    /// <summary>
    /// Parse an upstream response body into model events.
    /// </summary>
    IAsyncEnumerable<ModelStreamEvent> Parse(
        System.IO.Stream upstream,
        CancellationToken ct);
}
