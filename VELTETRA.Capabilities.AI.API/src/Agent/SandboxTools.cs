/*
 * Builds the personal agent's tools, each pairing a schema shown to the model with a category and
 * a call into the sandbox client. Arguments arrive as the model's JSON and are read by the helpers
 * below. A missing or mistyped required argument becomes a KeyNotFoundException. SandboxTool
 * catches that and transport failures and returns them as failed results the model can read.
 */
using System.Text.Json;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// The personal agent's tools over the sandbox daemon. Exec, outbound HTTP and deletes
/// need the user's confirmation per call (Destructive).
/// </summary>
public static class SandboxTools
{
    /// <summary>
    /// An iterator, so each enumeration yields fresh tool objects in this order.
    /// </summary>
    public static IEnumerable<IAgentTool> All(SandboxClient sandbox)
    {
        // Destructive, so AgentLoop asks the user before each run; a missing or non-integer
        // timeoutSec reaches the client as null.
        yield return new SandboxTool(ToolCategory.Destructive,
            new ToolSchema("sandbox_exec", "Run one shell command in the workspace folder. Returns exit code, stdout and stderr.",
                parameters:
                [
                    new ToolParameter("command", "string", "The shell command line."),
                    new ToolParameter("timeoutSec", "number", "Kill after this many seconds (default 30, max 300).", Required: false),
                ]),
            (a, ct) => sandbox.ExecAsync(Str(a, "command"), Int(a, "timeoutSec"), ct));

        // Header values that are not strings are sent as their JSON text: {"X-Count": 3} sends
        // "3", and null sends an empty string. A headers value that is not an object sends no
        // headers. A body given as a JSON object is sent as its raw text.
        yield return new SandboxTool(ToolCategory.Destructive,
            new ToolSchema("http_request", "Make one HTTP request and return status, headers and body.",
                parameters:
                [
                    new ToolParameter("method", "\"GET\" | \"POST\" | \"PUT\" | \"PATCH\" | \"DELETE\"", ""),
                    new ToolParameter("url", "string", "Absolute http(s) URL."),
                    new ToolParameter("headers", "Record<string, string>", "", Required: false),
                    new ToolParameter("body", "string", "", Required: false),
                    new ToolParameter("timeoutSec", "number", "Default 30, max 60.", Required: false),
                ]),
            (a, ct) => sandbox.HttpRequestAsync(Str(a, "method"), Str(a, "url"),
                a.TryGetProperty("headers", out var h) && h.ValueKind == JsonValueKind.Object
                    ? h.Deserialize<Dictionary<string, JsonElement>>()!.ToDictionary(kv => kv.Key, kv => Text(kv.Value) ?? "") : null,
                a.TryGetProperty("body", out var b) ? Text(b) : null, Int(a, "timeoutSec"), ct));

        yield return new SandboxTool(ToolCategory.Read,
            new ToolSchema("read_file", "Read a text file from the workspace.",
                parameters: [new ToolParameter("path", "string", "Path relative to the workspace.")]),
            (a, ct) => sandbox.ReadFileAsync(Str(a, "path"), ct));

        // SafeWrite, like Read, runs without confirmation, since AgentLoop pauses only for
        // Destructive tools; append is true only for the JSON literal true, so the string "true"
        // replaces the file.
        yield return new SandboxTool(ToolCategory.SafeWrite,
            new ToolSchema("write_file", "Write (or append to) a text file in the workspace.",
                parameters:
                [
                    new ToolParameter("path", "string", "Path relative to the workspace."),
                    new ToolParameter("content", "string", ""),
                    new ToolParameter("append", "boolean", "Append instead of replacing.", Required: false),
                ]),
            (a, ct) => sandbox.WriteFileAsync(Str(a, "path"), Str(a, "content"),
                a.TryGetProperty("append", out var ap) && ap.ValueKind == JsonValueKind.True, ct));

        yield return new SandboxTool(ToolCategory.Destructive,
            new ToolSchema("delete_file", "Delete a file from the workspace.",
                parameters: [new ToolParameter("path", "string", "Path relative to the workspace.")]),
            (a, ct) => sandbox.DeleteFileAsync(Str(a, "path"), ct));

        // Takes no arguments and ignores any it is given.
        yield return new SandboxTool(ToolCategory.Read,
            new ToolSchema("list_files", "List the files in the workspace.", parameters: []),
            (_, ct) => sandbox.ListAsync(ct));
    }

    /// <summary>
    /// Also throws when args is not an object or the value is not a string, so {"path": 5} is
    /// reported as "Missing required arg: path".
    /// </summary>
    private static string Str(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!
            : throw new KeyNotFoundException(name);

    /// <summary>
    /// Returns null for absent, non-numeric or non-integral values: 30 gives 30, while 2.5 or "30"
    /// gives null.
    /// </summary>
    private static int? Int(JsonElement args, string name) =>
        args.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    // A string as it is, any other JSON value as its JSON text.
    private static string? Text(JsonElement v) =>
        v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();

    /// <summary>
    /// Success is reported with status 200 and the sandbox's text as the body. Missing arguments
    /// give 400, and transport failures or cancellation give 0. Any other exception propagates.
    /// </summary>
    private sealed class SandboxTool(ToolCategory category, ToolSchema schema, Func<JsonElement, CancellationToken, Task<string>> call) : IAgentTool
    {
        public string Name => Schema.Name;
        public ToolCategory Category { get; } = category;
        public ToolSchema Schema { get; } = schema;

        public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, string? userBearerToken, CancellationToken ct)
        {
            try
            {
                return new ToolExecutionResult(true, await call(args, ct), 200, null);
            }
            catch (KeyNotFoundException ex)
            {
                return new ToolExecutionResult(false, "{}", 400, $"Missing required arg: {ex.Message}");
            }
            catch (HttpRequestException ex)
            {
                return new ToolExecutionResult(false, "{}", 0, $"Sandbox unreachable: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                return new ToolExecutionResult(false, "{}", 0, "Tool call cancelled.");
            }
        }
    }
}
