using System.Text;

namespace VELTETRA.Capabilities.AI.API.Dialects.Harmony;

// Renders the JSON ToolSchema[] shape into Harmony's TypeScript-style function declarations. Each
// tool becomes `type name = (_: { param: type, ...}) => any;` with the description (if present) prefixed by
// `// ` and each parameter's description prefixed similarly. Required = no `?`, optional = `?`.
// Tools with no parameters render as `type name = () => any;`.
public static class HarmonyPromptBuilder
{
    public static string BuildDeveloperMessage(string instructions, IReadOnlyList<ToolSchema> tools)
    {
        var sb = new StringBuilder();
        // TrimEnd ensures exactly one blank line before the tools header, whatever trailing
        // newlines the instructions carry.
        sb.Append(instructions.TrimEnd());

        // With no tools the section is left out entirely, rather than rendering an empty
        // namespace.
        if (tools.Count == 0)
            return sb.ToString();

        sb.Append("\n\n# Tools\n\n## functions\n\nnamespace functions {\n");
        for (var i = 0; i < tools.Count; i++)
        {
            AppendTool(sb, tools[i]);
            // Blank line only between tools, so the closing brace follows the last one directly.
            if (i < tools.Count - 1)
                sb.Append('\n');
        }
        sb.Append("} // namespace functions\n");

        return sb.ToString();
    }

    private static void AppendTool(StringBuilder sb, ToolSchema tool)
    {
        if (!string.IsNullOrWhiteSpace(tool.Description))
            sb.Append("    // ").Append(tool.Description.Trim()).Append('\n');

        if (tool.Parameters.Count == 0)
        {
            sb.Append("    type ").Append(tool.Name).Append(" = () => any;\n");
            return;
        }

        sb.Append("    type ").Append(tool.Name).Append(" = (_: {\n");

        for (var i = 0; i < tool.Parameters.Count; i++)
        {
            var p = tool.Parameters[i];
            if (!string.IsNullOrWhiteSpace(p.Description))
                sb.Append("        // ").Append(p.Description.Trim()).Append('\n');

            // A required string parameter id renders as `id: string,` and an optional one as `id?:
            // string,`. Every entry ends with a comma, the last one included.
            sb.Append("        ").Append(p.Name).Append(p.Required ? "" : "?").Append(": ");
            sb.Append(p.TypeScriptType);
            sb.Append(",\n");
        }

        sb.Append("    }) => any;\n");
    }
}
