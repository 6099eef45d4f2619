namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result returned by the domain manager service after a subdomain registration or change.
/// </summary>
public class SubdomainRegistrationResult
{
    /// <summary>Gets or sets the unique identifier assigned to this registration.</summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Gets or sets the subdomain name that was registered or updated.
    /// </summary>
    public string Subdomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the ExternalIP to which the subdomain points.</summary>
    public string ExternalIp { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the fully qualified domain name that was created or updated.
    /// </summary>
    public string FullDomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the registration status reported by the service.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>Gets or sets the timestamp at which the registration was created.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Gets or sets the timestamp at which the ExternalIP was last modified, when known.</summary>
    public DateTime? LastIpChangeAt { get; set; }

    /// <summary>Gets or sets an optional message from the service describing the outcome.</summary>
    public string? Message { get; set; }
}
