namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Runs one agent turn: prompt rendering, inference, tool calls and persistence.
/// </summary>
public sealed class AgentLoop
{
    /// <summary>What the system and developer messages of every turn are rendered from.</summary>
    public sealed record AgentPromptConfig(string Identity, string Instructions, string ReasoningLevel, string KnowledgeCutoff);
}
