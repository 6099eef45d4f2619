using VELTETRA.DomainManager.Client.DTOs;

namespace VELTETRA.DomainManager.Client;

/// <summary>
/// Represents the current state of the domain manager for this instance.
/// Populated periodically based on internet availability.
/// </summary>
public class DomainManagerState
{
    /// <summary>The latest eligibility result returned by the domain manager service.</summary>
    public DomainEligibilityResult? Eligibility { get; set; }

    /// <summary>The WAN IP address detected by the domain manager service.</summary>
    public ExternalIpResult? ExternalIp { get; set; }

    /// <summary>When the state was last successfully updated.</summary>
    public DateTime? LastUpdated { get; set; }

    /// <summary>Last error encountered, if any.</summary>
    public string? LastError { get; set; }
}
