namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of retrieving the external IP for the caller's instance.
/// </summary>
public class ExternalIpResult
{
    /// <summary>
    /// Gets or sets the caller's external IP address (the IP as seen by the domain manager service).
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;

    /// <summary>Gets or sets the instance identity associated with this request.</summary>
    public string InstanceId { get; set; } = string.Empty;
}
