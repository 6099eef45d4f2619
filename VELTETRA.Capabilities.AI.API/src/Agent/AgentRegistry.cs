/*
 * Indexes the given agents by Id for Get, which returns null for an unknown Id, and keeps their
 * given order in All; duplicate Ids make ToDictionary throw.
 */
namespace VELTETRA.Capabilities.AI.API.Agent;

public sealed class AgentRegistry : IAgentRegistry
{
    private readonly Dictionary<string, IAgent> _byId;

    public AgentRegistry(IEnumerable<IAgent> agents, string defaultAgentId)
    {
        All = agents.ToList();
        _byId = All.ToDictionary(a => a.Id, a => a);
        DefaultAgentId = defaultAgentId;
    }

    public IReadOnlyList<IAgent> All { get; }

    public IAgent? Get(string id) => _byId.TryGetValue(id, out var a) ? a : null;

    public string DefaultAgentId { get; }
}
