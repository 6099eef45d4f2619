namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of checking whether a subdomain is available for registration or change.
/// </summary>
public class SubdomainAvailabilityResult
{
    /// <summary>Gets or sets whether the subdomain is available.</summary>
    public bool IsAvailable { get; set; }

    /// <summary>Gets or sets the subdomain that was checked.</summary>
    public string Subdomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the fully qualified domain name that was checked.</summary>
    public string FullDomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the reason the subdomain is unavailable.</summary>
    public string? Reason { get; set; }
}
