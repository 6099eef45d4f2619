/*
 * Defines what every agent tool exposes: a name, a risk category, a model-facing schema, and an
 * async execution taking JSON arguments, an optional bearer token and a cancellation token.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Agent;

public interface IAgentTool
{
    string Name { get; }
    ToolCategory Category { get; }
    ToolSchema Schema { get; }

    Task<ToolExecutionResult> ExecuteAsync(JsonElement args, string? userBearerToken, CancellationToken ct);
}

public enum ToolCategory
{
    Read,
    SafeWrite,
    Destructive,
}
