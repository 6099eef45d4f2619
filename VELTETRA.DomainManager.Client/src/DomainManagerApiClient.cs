/*
 * Typed wrapper over the Domain Manager HTTP API, where each public method maps to one path and
 * verb. All of them except the domain-extensions call go through SendAsync, which serializes an
 * anonymous-object body as JSON and deserializes the reply into the result type. Identifiers
 * placed in query strings or path segments are escaped with Uri.EscapeDataString, and a Guid
 * registration id is inserted in its default text form.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using VELTETRA.DomainManager.Client.DTOs;

namespace VELTETRA.DomainManager.Client;

/// <summary>
/// HTTP client for the Domain Manager API service. Paths are relative to the configured base address;
/// a non-success status throws <see cref="HttpRequestException"/>.
/// </summary>
public class DomainManagerApiClient : IDomainManagerApiClient
{
    /// <summary>
    /// The HttpClient is supplied from outside and is never disposed by this class.
    /// </summary>
    private readonly HttpClient _httpClient;

    public DomainManagerApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// An omitted existingId is still sent, as a null property in the JSON body.
    /// </summary>
    public Task<InstanceRegistrationResult> RegisterInstanceAsync(
        string instanceType, string version, string? existingId = null, CancellationToken ct = default)
        => SendAsync<InstanceRegistrationResult>(HttpMethod.Post, "api/instances", new { instanceType, version, existingId }, ct);

    public Task<DomainEligibilityResult> CheckEligibilityAsync(string instanceId, CancellationToken ct = default)
        => SendAsync<DomainEligibilityResult>(HttpMethod.Get, $"api/instances/eligibility?instanceId={Uri.EscapeDataString(instanceId)}", null, ct);

    /// <summary>
    /// Costs a full eligibility request, of whose answer only the CustomDomainRegistrationEnabled
    /// flag is kept.
    /// </summary>
    public async Task<bool> AreCustomDomainRegistrationsEnabledAsync(string instanceId, CancellationToken ct = default)
        => (await CheckEligibilityAsync(instanceId, ct)).CustomDomainRegistrationEnabled;

    public Task<ExternalIpResult> GetExternalIpAsync(string instanceId, CancellationToken ct = default)
        => SendAsync<ExternalIpResult>(HttpMethod.Get, $"api/instances/external-ip?instanceId={Uri.EscapeDataString(instanceId)}", null, ct);

    public Task<SubdomainAvailabilityResult> CheckSubdomainAvailabilityAsync(string subdomain, CancellationToken ct = default)
        => SendAsync<SubdomainAvailabilityResult>(HttpMethod.Get, $"api/subdomains/{Uri.EscapeDataString(subdomain)}/availability", null, ct);

    public Task<GeneratedSubdomainResult> GenerateSubdomainAsync(string instanceId, CancellationToken ct = default)
        => SendAsync<GeneratedSubdomainResult>(HttpMethod.Post, "api/subdomains/generate", new { instanceId }, ct);

    public Task<SubdomainRegistrationResult> RegisterSubdomainAsync(
        string instanceId, string subdomain, string externalIp, CancellationToken ct = default)
        => SendAsync<SubdomainRegistrationResult>(HttpMethod.Post, "api/subdomains", new { instanceId, subdomain, externalIp }, ct);

    /// <summary>
    /// Unlike the other calls, this returns the response body as a raw string without deserializing
    /// it.
    /// </summary>
    public async Task<string> GetDomainExtensionsAsync(CancellationToken ct = default)
    {
        using HttpResponseMessage response = await _httpClient.GetAsync("api/domain-extensions", ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    public Task<ConnectivityVerificationResult> VerifyConnectivityAsync(
        string instanceId, string domainName, int port, CancellationToken ct = default)
        => SendAsync<ConnectivityVerificationResult>(HttpMethod.Post, "api/connectivity/verify", new { instanceId, domainName, port }, ct);

    /// <summary>
    /// Posts to the same path as VerifyConnectivityAsync; the only difference is the extra
    /// challenge field in the body.
    /// </summary>
    public Task<ConnectivityVerificationResult> VerifyConnectivityWithChallengeAsync(
        string instanceId, string domainName, int port, string challenge, CancellationToken ct = default)
        => SendAsync<ConnectivityVerificationResult>(HttpMethod.Post, "api/connectivity/verify", new { instanceId, domainName, port, challenge }, ct);

    public Task<CnameFallbackResult> SetCnameFallbackAsync(
        string instanceId, Guid registrationId, string cnameTarget, CancellationToken ct = default)
        => SendAsync<CnameFallbackResult>(HttpMethod.Put, $"api/registrations/{registrationId}/cname", new { instanceId, cnameTarget }, ct);

    public Task<AcmeChallengeResult> CreateAcmeChallengeAsync(
        string instanceId, Guid registrationId, string challengeValue, CancellationToken ct = default)
        => SendAsync<AcmeChallengeResult>(HttpMethod.Post, $"api/registrations/{registrationId}/acme-challenge", new { instanceId, challengeValue }, ct);

    /// <summary>
    /// This DELETE sends no body, so the instance id travels in the query string.
    /// </summary>
    public Task<AcmeChallengeCleanupResult> CleanupAcmeChallengeAsync(
        string instanceId, Guid registrationId, CancellationToken ct = default)
        => SendAsync<AcmeChallengeCleanupResult>(HttpMethod.Delete,
            $"api/registrations/{registrationId}/acme-challenge?instanceId={Uri.EscapeDataString(instanceId)}", null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // JsonSerializerOptions.Web gives camelCase property names, and a null body sends the
        // request with no content at all.
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body == null ? null : new StringContent(JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8, "application/json")
        };
        using HttpResponseMessage response = await _httpClient.SendAsync(request, ct);
        // Any non-success status throws before the body is read, so no result object is produced
        // for a failed call.
        response.EnsureSuccessStatusCode();
        // The reply is deserialized with the web defaults of ReadFromJsonAsync and is cancelled by
        // the same token as the request.
        return (await response.Content.ReadFromJsonAsync<T>(ct))!;
    }
}
