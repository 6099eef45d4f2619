namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of instance self-registration and verification with the domain manager service.
/// </summary>
public class InstanceRegistrationResult
{
    /// <summary>
    /// Gets or sets the per-instance unique identifier assigned by the domain manager service.
    /// </summary>
    public string InstanceId { get; set; } = string.Empty;
}
