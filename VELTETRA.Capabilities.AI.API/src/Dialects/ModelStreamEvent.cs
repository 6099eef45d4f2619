using System.Text.Json;

namespace VELTETRA.Capabilities.AI.API.Dialects;

/// <summary>
/// Dialect-neutral event parsed from a model's output stream.
/// </summary>
public abstract record ModelStreamEvent;

/// <summary>Chain-of-thought text; never shown to the user.</summary>
public sealed record ReasoningChunk(string Text) : ModelStreamEvent;

/// <summary>User-facing answer text, rendered live.</summary>
public sealed record AssistantContentChunk(string Text) : ModelStreamEvent;

/// <summary>User-facing narration the model emitted before a tool call or answer.</summary>
public sealed record AssistantPreambleChunk(string Text) : ModelStreamEvent;

/// <summary>The answer is complete; no tool call follows.</summary>
public sealed record AnswerComplete : ModelStreamEvent;

/// <summary>The stream ended abnormally.</summary>
public sealed record StreamClosed(string Reason) : ModelStreamEvent;

/// <summary>The model asks for a tool call.</summary>
public sealed record ToolCallProposed(string ToolName, JsonElement Args) : ModelStreamEvent;
