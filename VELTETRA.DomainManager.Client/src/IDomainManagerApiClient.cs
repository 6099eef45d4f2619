using VELTETRA.DomainManager.Client.DTOs;

namespace VELTETRA.DomainManager.Client;

/// <summary>
/// Per-instance client for the Domain Manager API service. Every operation is scoped to the
/// instance identified by the supplied <c>instanceId</c>, which conforms to the format
/// <c>{Version};{Path};{uniqueId}</c>.
/// </summary>
public interface IDomainManagerApiClient
{
    /// <summary>
    /// Registers (or verifies) an instance with the service and returns its current instance ID
    /// as known by the service. Callers should pass <paramref name="existingId"/> when they
    /// already have one.
    /// </summary>
    Task<InstanceRegistrationResult> RegisterInstanceAsync(
        string instanceType,
        string version,
        string? existingId = null,
        CancellationToken ct = default);

    /// <summary>
    /// Checks subdomain and DNS eligibility for the specified instance identity.
    /// </summary>
    /// <param name="instanceId">The full instance identifier (<c>{Version};{Path};{uniqueId}</c>).</param>
    /// <param name="ct">A token used to cancel the request.</param>
    /// <returns>The eligibility breakdown for the instance.</returns>
    Task<DomainEligibilityResult> CheckEligibilityAsync(
        string instanceId,
        CancellationToken ct = default);

    /// <summary>
    /// Read-only check of the <c>CustomDomainRegistrationEnabled</c> kill switch.
    /// </summary>
    Task<bool> AreCustomDomainRegistrationsEnabledAsync(
        string instanceId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets the caller's external IP address as seen by the service.
    /// </summary>
    /// <param name="instanceId">The full instance identifier (<c>{Version};{Path};{uniqueId}</c>).</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<ExternalIpResult> GetExternalIpAsync(
        string instanceId,
        CancellationToken ct = default);

    /// <summary>
    /// Checks whether a subdomain is available for registration.
    /// </summary>
    /// <param name="subdomain">The subdomain label to validate and check.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<SubdomainAvailabilityResult> CheckSubdomainAvailabilityAsync(
        string subdomain,
        CancellationToken ct = default);

    /// <summary>
    /// Asks the service to automatically generate and reserve an available subdomain.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<GeneratedSubdomainResult> GenerateSubdomainAsync(
        string instanceId,
        CancellationToken ct = default);

    /// <summary>
    /// Registers a new subdomain or updates the ExternalIP of the instance's existing subdomain registration.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="subdomain">The subdomain label to register or update.</param>
    /// <param name="externalIp">The client's current external IP to point to.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<SubdomainRegistrationResult> RegisterSubdomainAsync(
        string instanceId,
        string subdomain,
        string externalIp,
        CancellationToken ct = default);

    /// <summary>
    /// Retrieves the list of supported domain suffixes from the Domain Manager service.
    /// </summary>
    /// <param name="ct">A token used to cancel the request.</param>
    /// <returns>The raw response string from the Domain Manager service.</returns>
    Task<string> GetDomainExtensionsAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Asks the domain manager service to probe the caller to verify it is
    /// reachable from the internet on the given domain and port.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="domainName">The fully qualified domain to connect to (e.g. <c>"wom.veltetra.me"</c>).</param>
    /// <param name="port">The port to connect to on the domain.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    /// <returns>The connectivity verification result.</returns>
    Task<ConnectivityVerificationResult> VerifyConnectivityAsync(
        string instanceId,
        string domainName,
        int port,
        CancellationToken ct = default);

    /// <summary>
    /// Asks the domain manager service to probe the caller to verify it is
    /// reachable, using a specific challenge string for verification.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="domainName">The fully qualified domain to connect to.</param>
    /// <param name="port">The port to connect to.</param>
    /// <param name="challenge">The challenge string to send for verification.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<ConnectivityVerificationResult> VerifyConnectivityWithChallengeAsync(
        string instanceId,
        string domainName,
        int port,
        string challenge,
        CancellationToken ct = default);

    /// <summary>
    /// Sets a CNAME DNS fallback for an instance's own registration.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="registrationId">The ID of the instance's active subdomain registration.</param>
    /// <param name="cnameTarget">The CNAME target hostname (e.g. <c>"host.ddns.example"</c>).</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<CnameFallbackResult> SetCnameFallbackAsync(
        string instanceId,
        Guid registrationId,
        string cnameTarget,
        CancellationToken ct = default);

    /// <summary>
    /// Creates an ACME DNS-01 challenge TXT record at <c>_acme-challenge.{FullDomain}</c>.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="registrationId">The instance's active subdomain registration id.</param>
    /// <param name="challengeValue">The required TXT value.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<AcmeChallengeResult> CreateAcmeChallengeAsync(
        string instanceId,
        Guid registrationId,
        string challengeValue,
        CancellationToken ct = default);

    /// <summary>
    /// Cleans up the ACME DNS-01 challenge TXT record for the specified registration.
    /// </summary>
    /// <param name="instanceId">The full instance identifier.</param>
    /// <param name="registrationId">The instance's active subdomain registration id.</param>
    /// <param name="ct">A token used to cancel the request.</param>
    Task<AcmeChallengeCleanupResult> CleanupAcmeChallengeAsync(
        string instanceId,
        Guid registrationId,
        CancellationToken ct = default);
}
