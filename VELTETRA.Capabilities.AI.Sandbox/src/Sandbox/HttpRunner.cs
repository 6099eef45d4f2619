using System.Diagnostics;
using System.Net;
using System.Text;

namespace VELTETRA.Capabilities.AI.Sandbox.Sandbox;

// Server-side HTTP client for the agent — replaces bash + curl in the chat
// flow. Issues the call directly from the gateway process so it inherits
// whatever app-level proxy/config applies, rather than spawning `curl`
// processes.
//
// Method-agnostic: accepts GET / POST / PUT / PATCH / DELETE. Callers supply
// headers (Authorization, Content-Type, App-Key, App-Secret, etc.) — the
// runner adds nothing implicitly except a JSON Content-Type on bodies. Response is
// bounded by MaxBodyBytes to keep the transcript small; large responses get
// truncated with an explicit marker so the agent knows.
//
// Tools that wrap this runner (http_request, etc.) construct their own URL +
// headers from parameters; the runner is intentionally just the executor.

public sealed class HttpRunner
{
    private readonly HttpClient _http;
    private readonly ILogger<HttpRunner> _logger;

    public const int DefaultTimeoutSec = 30;
    public const int MaxTimeoutSec = 60;
    /// <summary>
    /// 262,144 bytes. The read buffer below is one byte larger, so this value also sets the
    /// per-call allocation.
    /// </summary>
    public const int MaxBodyBytes = 256 * 1024; // 256 KB — plenty for JSON, prevents transcript bloat

    // Methods the runner accepts. The model occasionally tries HEAD or
    // OPTIONS for ergonomics checks; we allow HEAD because it's cheap,
    // OPTIONS is left out because it's not very useful from a tool.
    public static readonly HashSet<string> AllowedMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD",
    };

    /// <summary>
    /// One HttpClient and handler live as long as this runner, so connections are reused across
    /// calls. At most five redirect hops are followed.
    /// </summary>
    public HttpRunner(ILogger<HttpRunner> logger)
    {
        // Single shared socket pool. AllowAutoRedirect handles 301/302 hops.
        _http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        });
        _logger = logger;
    }

    /// <summary>
    /// Issues an HTTP request. The tool layer is responsible for translating
    /// LLM-supplied parameters into method + url + headers + body.
    /// </summary>
    public async Task<HttpRunnerResult> RunAsync(
        string method,
        string url,
        IReadOnlyDictionary<string, string>? headers,
        string? body,
        int timeoutSec,
        CancellationToken ct)
    {
        // A blank method becomes GET before the allow-list check, so leaving the method out never
        // fails.
        if (string.IsNullOrWhiteSpace(method)) method = "GET";
        // Every validation failure returns Status 0 with Error set instead of throwing. No real
        // HTTP status is 0.
        if (!AllowedMethods.Contains(method))
            return new HttpRunnerResult(0, "", new Dictionary<string, string>(), 0, false,
                $"Method '{method}' not allowed.");
        if (string.IsNullOrWhiteSpace(url))
            return new HttpRunnerResult(0, "", new Dictionary<string, string>(), 0, false, "Missing url.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return new HttpRunnerResult(0, "", new Dictionary<string, string>(), 0, false, "Invalid url.");
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return new HttpRunnerResult(0, "", new Dictionary<string, string>(), 0, false,
                $"Unsupported scheme '{uri.Scheme}'. Use http or https.");

        // Clamps to 1..60 seconds. For example, 0 or -5 becomes 30, and 90 becomes 60.
        if (timeoutSec <= 0) timeoutSec = DefaultTimeoutSec;
        if (timeoutSec > MaxTimeoutSec) timeoutSec = MaxTimeoutSec;

        // AllowedMethods ignores case, so "post" is accepted and is sent as "POST".
        using var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), uri);
        if (!string.IsNullOrEmpty(body))
        {
            // An empty string sends no content at all, so no Content-Type is set either.
            req.Content = new StringContent(body, Encoding.UTF8);
            // Default to JSON, caller-supplied Content-Type wins below if any.
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
            {
                CharSet = "utf-8",
            };
        }

        if (headers is not null)
        {
            foreach (var kv in headers)
            {
                // Content-* headers go on req.Content, others go on req.Headers.
                // Try the request first; if it refuses the header, put it on
                // the content instead.
                if (!req.Headers.TryAddWithoutValidation(kv.Key, kv.Value))
                {
                    // Headers the request collection refuses, such as Content-Type, need a content
                    // object. Without a body they are silently dropped. Remove first so the
                    // caller's value replaces the JSON default instead of adding to it.
                    if (req.Content is not null)
                    {
                        req.Content.Headers.Remove(kv.Key);
                        req.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                }
            }
        }

        var sw = Stopwatch.StartNew();
        // The linked token is passed to both SendAsync and the body reads, so the timeout covers
        // the whole exchange, not just the headers.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            // ResponseHeadersRead leaves the body unread, so the bounded loop below can stop at
            // the limit instead of HttpClient buffering everything.
            using var resp = await _http.SendAsync(req,
                HttpCompletionOption.ResponseHeadersRead,
                linkedCts.Token);

            var respHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Multi-valued headers are joined with ", ". Content headers are copied second and
            // overwrite response headers of the same name, ignoring case.
            foreach (var h in resp.Headers) respHeaders[h.Key] = string.Join(", ", h.Value);
            if (resp.Content is not null)
                foreach (var h in resp.Content.Headers) respHeaders[h.Key] = string.Join(", ", h.Value);

            var bodyStr = "";
            var truncated = false;
            if (resp.Content is not null)
            {
                // Bounded read — abort the stream once we hit MaxBodyBytes.
                using var stream = await resp.Content.ReadAsStreamAsync(linkedCts.Token);
                var buf = new byte[MaxBodyBytes + 1]; // +1 so we can detect "over the limit" rather than truncate at exactly the limit
                var read = 0;
                // ReadAsync may return fewer bytes than asked, so the loop runs until the buffer
                // is full or the stream ends.
                while (read < buf.Length)
                {
                    var n = await stream.ReadAsync(buf.AsMemory(read, buf.Length - read), linkedCts.Token);
                    if (n == 0) break;
                    read += n;
                }
                // A 300,000-byte body reads 262,145 bytes, is flagged truncated and keeps 262,144.
                // A UTF-8 character split at the cut decodes as U+FFFD.
                if (read > MaxBodyBytes) { truncated = true; read = MaxBodyBytes; }
                bodyStr = Encoding.UTF8.GetString(buf, 0, read);
            }

            sw.Stop();
            // 4xx and 5xx responses come back as ordinary results with Error null. Only transport
            // failures and timeouts set Error.
            return new HttpRunnerResult((int)resp.StatusCode, bodyStr, respHeaders, sw.ElapsedMilliseconds, truncated);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Only the runner's own timeout lands here. Cancellation through ct alone is rethrown
            // to the caller.
            sw.Stop();
            return new HttpRunnerResult(0, "", new Dictionary<string, string>(), sw.ElapsedMilliseconds, false,
                $"Request timed out after {timeoutSec}s.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Covers DNS failures, refused connections and resets mid-body. Any other exception
            // type propagates.
            sw.Stop();
            // Debug level only, because the message already goes back to the agent in the result.
            _logger.LogDebug(ex, "[HttpRunner] {Method} {Url} failed", method, url);
            return new HttpRunnerResult(0, "", new Dictionary<string, string>(), sw.ElapsedMilliseconds, false,
                $"Request failed: {ex.Message}");
        }
    }
}
