/*
 * Gives the agent typed calls to the sandbox daemon: a health probe, command execution, a proxied
 * HTTP request, and workspace file read, write, delete and list. Every call goes through one
 * HttpClient, which has a two-minute timeout and an auth header fixed in the constructor. Each
 * method returns the daemon's response body as raw text for the caller to parse, whatever its
 * status code. Only IsHealthyAsync catches exceptions; the other methods pass transport errors and
 * timeouts on to the caller.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VELTETRA.Capabilities.AI.API.Agent;

/// <summary>
/// Thin client over the Sandbox Daemon's HTTP API.
/// </summary>
public sealed class SandboxClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly ILogger<SandboxClient>? _logger;

    public SandboxClient(string baseUrl, ILogger<SandboxClient>? logger = null)
    {
        // Trimming trailing slashes lets paths such as "/exec" be appended without doubling the
        // slash.
        _baseUrl = baseUrl.TrimEnd('/');
        _logger = logger;
        // 120s default
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // The sandbox answers 401 without the secret both sides read from MAIN_OS_SHARED_SECRET.
        _http.DefaultRequestHeaders.Add("X-Sandbox-Auth", Environment.GetEnvironmentVariable("MAIN_OS_SHARED_SECRET") ?? "");
    }

    public string BaseUrl => _baseUrl;

    public async Task<bool> IsHealthyAsync(CancellationToken ct = default)
    {
        try
        {
            // Any failure, including a timeout or an unreachable host, is reported as unhealthy.
            using var resp = await _http.GetAsync($"{_baseUrl}/health", ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<string> ExecAsync(string command, int? timeoutSec, CancellationToken ct)
    {
        // The payload is serialized with the property names "command" and "timeoutSec", and a
        // missing timeout is sent as JSON null.
        var body = JsonSerializer.Serialize(new { command, timeoutSec });
        return await PostJsonAsync("/exec", body, ct);
    }

    public async Task<string> HttpRequestAsync(
        string method, string url, IReadOnlyDictionary<string, string>? headers, string? body, int? timeoutSec, CancellationToken ct)
    {
        // Null headers or body are sent as JSON null fields.
        var req = new { method, url, headers, body, timeoutSec };
        var json = JsonSerializer.Serialize(req);
        return await PostJsonAsync("/http", json, ct);
    }

    public async Task<string> ReadFileAsync(string path, CancellationToken ct)
    {
        // Each segment is escaped but the slashes are kept. For example, "dir/my file.txt" becomes
        // "dir/my%20file.txt", and a leading "/" leaves an empty first segment, which gives
        // "workspace//…".
        var encoded = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        using var resp = await _http.GetAsync($"{_baseUrl}/workspace/{encoded}", ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public async Task<string> WriteFileAsync(string path, string content, bool append, CancellationToken ct)
    {
        var encoded = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        // The content and the append flag travel together in the JSON body of a PUT to the same
        // workspace URL that reads use.
        var json = JsonSerializer.Serialize(new { content, append });
        using var req = new HttpRequestMessage(HttpMethod.Put, $"{_baseUrl}/workspace/{encoded}")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public async Task<string> DeleteFileAsync(string path, CancellationToken ct)
    {
        var encoded = string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
        using var resp = await _http.DeleteAsync($"{_baseUrl}/workspace/{encoded}", ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public async Task<string> ListAsync(CancellationToken ct)
    {
        // Listing uses the workspace root with a query flag rather than a separate route.
        using var resp = await _http.GetAsync($"{_baseUrl}/workspace?list=1", ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// This is the shared POST path for exec and http; like the other methods, it returns the body
    /// without checking the status.
    /// </summary>
    private async Task<string> PostJsonAsync(string path, string json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}{path}")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        using var resp = await _http.SendAsync(req, ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }
}
