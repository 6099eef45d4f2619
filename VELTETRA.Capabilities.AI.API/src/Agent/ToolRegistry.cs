/*
 * Indexes the agent tools by name and exposes their schemas, with an option to leave out tools in
 * the Destructive category. Name lookup is case-sensitive, and duplicate tool names make the
 * constructor throw. Both schema lists are rebuilt on each access.
 */
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Agent;

public sealed class ToolRegistry : IToolRegistry
{
    private readonly Dictionary<string, IAgentTool> _byName;

    public ToolRegistry(IEnumerable<IAgentTool> tools)
    {
        All = tools.ToList();
        _byName = All.ToDictionary(t => t.Name, t => t);
    }

    public IReadOnlyList<IAgentTool> All { get; }

    public IAgentTool? FindByName(string name) =>
        _byName.TryGetValue(name, out var t) ? t : null;

    public IReadOnlyList<ToolSchema> Schemas =>
        All.Select(t => t.Schema).ToList();

    public IReadOnlyList<ToolSchema> NonDestructiveSchemas =>
        All.Where(t => t.Category != ToolCategory.Destructive).Select(t => t.Schema).ToList();
}
