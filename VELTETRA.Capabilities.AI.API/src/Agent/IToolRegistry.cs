using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Tool surface the agent loop consults. Lists the tools, finds them by name, and exposes them
/// as <see cref="ToolSchema"/>s so the model driver can encode them into the request.
/// </summary>
public interface IToolRegistry
{
    IReadOnlyList<IAgentTool> All { get; }
    /// <summary>
    /// Returns null when no tool matches, so callers must handle an unknown name from the model.
    /// </summary>
    IAgentTool? FindByName(string name);
    IReadOnlyList<ToolSchema> Schemas { get; }
    IReadOnlyList<ToolSchema> NonDestructiveSchemas { get; }
}
