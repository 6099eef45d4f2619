namespace VELTETRA.Capabilities.AI.API.Dialects.Harmony;

/// <summary>A tool as the model sees it: name, description and parameters.</summary>
public sealed class ToolSchema(string name, string description, IReadOnlyList<ToolParameter> parameters)
{
    public string Name { get; } = name;
    public string Description { get; } = description;
    /// <summary>
    /// The list reference is kept, not copied, so later changes to the caller's list show through
    /// here.
    /// </summary>
    public IReadOnlyList<ToolParameter> Parameters { get; } = parameters;
}

/// <summary>One tool parameter; <see cref="TypeScriptType"/> is rendered verbatim in the prompt.</summary>
public sealed record ToolParameter(string Name, string TypeScriptType, string Description, bool Required = true);

/// <summary>Outcome of a tool call: the body handed back to the model, or an error.</summary>
public sealed record ToolExecutionResult(bool Ok, string Body, int StatusCode, string? Error);
