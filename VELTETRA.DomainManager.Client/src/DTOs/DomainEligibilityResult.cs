namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Eligibility result for determining whether an instance can register a subdomain.
/// </summary>
public class DomainEligibilityResult
{
    /// <summary>
    /// Gets or sets whether the domain manager service is reachable.
    /// </summary>
    public bool DomainServiceAvailable { get; set; } = true;

    /// <summary>
    /// Whether custom domain registrations are enabled by the server-side kill switch.
    /// </summary>
    public bool CustomDomainRegistrationEnabled { get; set; }

    /// <summary>
    /// Gets or sets whether the instance is eligible for a custom domain.
    /// </summary>
    public bool InstanceEligibleForCustomDomain { get; set; }

    /// <summary>
    /// Gets or sets whether the instance has an active custom domain registered.
    /// </summary>
    public bool HasCustomDomainRegistration { get; set; }

    /// <summary>Gets or sets the active custom domain assigned to the instance, when registered.</summary>
    public string? CustomDomain { get; set; }

    /// <summary>
    /// Gets or sets whether the requesting instance is currently active in the domain
    /// manager database.
    /// </summary>
    public bool InstanceActive { get; set; }

    /// <summary>
    /// Gets or sets the canonical instance identity as known by the domain manager.
    /// <c>null</c> when the requesting instance ID was not found.
    /// </summary>
    public string? InstanceId { get; set; }

    /// <summary>
    /// Gets or sets whether the requesting instance already has a subdomain registration.
    /// If true, clients should check whether they can change the subdomain
    /// (via <see cref="CanChangeSubdomain"/>).
    /// </summary>
    public bool HasSubdomainRegistration { get; set; }

    /// <summary>
    /// Gets or sets the instance's current subdomain label, if registered.
    /// E.g. <c>"mycoolinstance"</c>.
    /// </summary>
    public string? ExistingSubdomain { get; set; }

    /// <summary>
    /// Gets or sets the instance's current fully qualified domain name, if registered.
    /// E.g. <c>"mycoolinstance.veltetra.me"</c>.
    /// </summary>
    public string? ExistingFullDomain { get; set; }

    /// <summary>
    /// Gets or sets the ExternalIP currently stored for the instance's active subdomain
    /// registration.
    /// </summary>
    public string? ExistingRegistrationIp { get; set; }

    /// <summary>
    /// Gets or sets the id of the currently active subdomain registration, when one exists.
    /// </summary>
    public Guid? ExistingRegistrationId { get; set; }

    /// <summary>
    /// Gets or sets whether the instance is eligible to change its subdomain.
    /// </summary>
    public bool CanChangeSubdomain { get; set; } = true;

    /// <summary>
    /// Gets or sets when the subdomain cooldown ends.
    /// </summary>
    public DateTime? CooldownExpiresAt { get; set; }
}
