using VELTETRA.Capabilities.AI.API.Persistence;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// A named microagent with its own prompt configuration, tool registry, and conversation store.
/// Conversation history is per-agent, so one agent's chat doesn't influence another's.
/// </summary>
public interface IAgent
{
    /// <summary>
    /// Key under which IAgentRegistry looks this agent up; DefaultAgentId names one of these ids.
    /// </summary>
    string Id { get; }
    string DisplayName { get; }
    string Description { get; }

    /// <summary>Prompt configuration this microagent uses on every turn.</summary>
    AgentLoop.AgentPromptConfig PromptConfig { get; }

    /// <summary>Tool registry — the microagent's tool catalog.</summary>
    IToolRegistry Tools { get; }

    /// <summary>Persistence backend for this microagent's live history + summary chain.</summary>
    IConversationStore Store { get; }
}
