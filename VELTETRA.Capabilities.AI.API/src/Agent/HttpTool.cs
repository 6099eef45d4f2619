/*
 * Turns one agent tool call into an HTTP request to the Core and folds the outcome into a
 * ToolExecutionResult instead of throwing. ExecuteAsync fills the path placeholders from the JSON
 * arguments first. It then sends the remaining arguments as a query string, or, when a body
 * builder was given, hands all arguments to that builder as a JSON body. Bad templates or missing
 * arguments, transport failures and cancellation each become a failed result, with a status of 400
 * or 0.
 */
using System.Text;
using System.Text.Json;
using VELTETRA.Capabilities.AI.API.Dialects.Harmony;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Tool that wraps an HTTP call into the AI Core. Forwards the user's
/// opaque JWT (when supplied) so the Core's authorization layer
/// applies. No bearer re-validation happens here.
/// </summary>
public sealed class HttpTool : IAgentTool
{
    private readonly HttpMethod _method;
    private readonly string _pathTemplate;
    private readonly string _coreBase;
    private readonly HttpClient _http;
    /// <summary>
    /// When set, this switches the tool from query-string mode to JSON-body mode.
    /// </summary>
    private readonly Func<JsonElement, string>? _buildJsonBody;

    public string Name { get; }
    public ToolCategory Category { get; }
    public ToolSchema Schema { get; }

    public HttpTool(
        string name,
        ToolCategory category,
        ToolSchema schema,
        HttpMethod method,
        string relativePath,
        string coreBase,
        HttpClient http,
        Func<JsonElement, string>? bodyFromArguments = null)
    {
        Name = name;
        Category = category;
        Schema = schema;
        _method = method;
        _pathTemplate = relativePath;
        _coreBase = coreBase;
        _http = http;
        _buildJsonBody = bodyFromArguments;
    }

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, string? userBearerToken, CancellationToken ct)
    {
        string path;
        HashSet<string> pathConsumed;
        try
        {
            (path, pathConsumed) = InterpolatePath(_pathTemplate, args);
        }
        catch (ArgumentException ex)
        {
            // No request is sent; 400 marks a template or argument problem that was caught
            // locally.
            return new ToolExecutionResult(false, "{}", 400, ex.Message);
        }

        // In body mode the builder sees every argument, including those already placed in the
        // path, and no query string is added.
        var queryString = _buildJsonBody is null ? BuildQueryString(args, pathConsumed) : "";
        // The parts are joined by plain concatenation, so exactly one of _coreBase or the path
        // template must supply the separating slash.
        var absolute = _coreBase + path + queryString;

        var req = new HttpRequestMessage(_method, absolute);
        // A null or empty token means the request goes out with no Authorization header.
        if (!string.IsNullOrEmpty(userBearerToken))
        {
            // Forwarded opaque.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + userBearerToken);
        }
        if (_buildJsonBody is not null)
        {
            var body = _buildJsonBody(args);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        try
        {
            using var httpResp = await _http.SendAsync(req, ct);
            var text = await httpResp.Content.ReadAsStringAsync(ct);
            var ok = httpResp.IsSuccessStatusCode;
            // A blank response body becomes "{}" so the payload is never empty text. On failure
            // the message carries the status and at most 200 characters of the body.
            return new ToolExecutionResult(
                ok,
                string.IsNullOrWhiteSpace(text) ? "{}" : text,
                (int)httpResp.StatusCode,
                ok ? null : $"HTTP {(int)httpResp.StatusCode}: {Truncate(text, 200)}");
        }
        catch (HttpRequestException ex)
        {
            // Status 0 marks that no HTTP response was received.
            return new ToolExecutionResult(false, "{}", 0, $"Core unreachable: {ex.Message}");
        }
        catch (TaskCanceledException)
        {
            return new ToolExecutionResult(false, "{}", 0, "Tool call cancelled.");
        }
    }

    /// <summary>
    /// Replaces {param} placeholders in the path with URL-encoded values from args.
    /// Returns the built path and the set of consumed param names.
    /// </summary>
    private static (string Path, HashSet<string> Consumed) InterpolatePath(string template, JsonElement args)
    {
        var sb = new StringBuilder();
        // Ordinal matching keeps names case-sensitive, in line with TryGetProperty.
        var used = new HashSet<string>(StringComparer.Ordinal);
        var i = 0;
        while (i < template.Length)
        {
            // Example: "/items/{id}" with {"id":"a b"} gives "/items/a%20b" and consumed {"id"}. A
            // number such as 42 is inserted as its raw text "42". A '}' with no opening '{' is
            // copied through literally.
            if (template[i] == '{')
            {
                var close = template.IndexOf('}', i);
                // This ArgumentException is caught in ExecuteAsync and becomes a 400 result.
                if (close < 0) throw new ArgumentException("Malformed path template");
                var name = template.Substring(i + 1, close - i - 1);
                // Only a template that contains placeholders needs args to be an object.
                if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var v))
                    throw new ArgumentException($"Missing required arg: {name}");
                var s = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
                sb.Append(Uri.EscapeDataString(s ?? ""));
                used.Add(name);
                i = close + 1;
            }
            else
            {
                sb.Append(template[i]);
                i++;
            }
        }
        return (sb.ToString(), used);
    }

    /// <summary>
    /// Example: {"id":"7","q":"x y","n":null} with "id" consumed gives "?q=x%20y". Parameters
    /// follow the property order of the JSON, and objects or arrays are sent as escaped raw JSON
    /// text.
    /// </summary>
    private static string BuildQueryString(JsonElement args, HashSet<string> pathConsumed)
    {
        if (args.ValueKind != JsonValueKind.Object) return "";
        var sb = new StringBuilder();
        var first = true;
        foreach (var prop in args.EnumerateObject())
        {
            if (pathConsumed.Contains(prop.Name)) continue;
            if (prop.Value.ValueKind == JsonValueKind.Null) continue;
            if (prop.Value.ValueKind == JsonValueKind.Undefined) continue;
            var value = prop.Value.ValueKind == JsonValueKind.String
                ? prop.Value.GetString() ?? ""
                : prop.Value.ToString();
            sb.Append(first ? '?' : '&');
            sb.Append(Uri.EscapeDataString(prop.Name));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(value));
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Cuts at n UTF-16 code units and marks the cut with an ellipsis.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..n] + "…" : s;
}
