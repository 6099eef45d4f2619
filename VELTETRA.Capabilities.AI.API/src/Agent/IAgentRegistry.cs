namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Registry of named agents keyed by id, with a default agent id.
/// </summary>
public interface IAgentRegistry
{
    IReadOnlyList<IAgent> All { get; }
    /// <summary>
    /// Returns null for an unknown id, so callers must check.
    /// </summary>
    IAgent? Get(string id);
    string DefaultAgentId { get; }
}
