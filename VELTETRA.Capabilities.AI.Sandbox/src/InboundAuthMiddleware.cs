namespace VELTETRA.Capabilities.AI.Sandbox;

using Microsoft.AspNetCore.Http;

/// <summary>
/// Enforces X-Sandbox-Auth on every request except the health probe. This is
/// the core trust boundary: only processes that know MAIN_OS_SHARED_SECRET get
/// to talk to the sandbox. Matched constant-time to keep timing attacks from
/// bruteforcing the secret one byte at a time.
/// </summary>
public sealed class InboundAuthMiddleware
{
    public const string HeaderName = "X-Sandbox-Auth";

    private readonly RequestDelegate _next;
    private readonly string _expectedSecret;

    public InboundAuthMiddleware(RequestDelegate next, string expectedSecret)
    {
        _next = next;
        _expectedSecret = expectedSecret;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Health endpoint runs unauthenticated so main_os's supervisor can
        // probe for readiness before the shared secret is wired.
        if (context.Request.Path.StartsWithSegments("/health"))
        {
            // StartsWithSegments matches "/health" and paths under it but not "/healthz", so only
            // that segment skips the secret check.
            await _next(context);
            return;
        }

        string provided = context.Request.Headers[HeaderName].ToString();
        // A missing header reads as empty and is rejected before any comparison.
        if (string.IsNullOrEmpty(provided) || !ConstantTimeEquals(provided, _expectedSecret))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(
                "{\"error\":\"unauthorized\",\"message\":\"Missing or invalid X-Sandbox-Auth.\"}");
            // Returns without calling _next, so a rejected request goes no further down the
            // pipeline.
            return;
        }

        await _next(context);
    }

    private static bool ConstantTimeEquals(string a, string b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }
        int diff = 0;
        for (int i = 0; i < a.Length; i++)
        {
            // ORs together every char difference with no early exit, so timing does not depend on
            // where the first mismatch is.
            diff |= a[i] ^ b[i];
        }
        return diff == 0;
    }
}
