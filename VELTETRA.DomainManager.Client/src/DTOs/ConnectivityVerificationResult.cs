namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of verifying whether a requesting instance is reachable from the internet.
/// </summary>
public class ConnectivityVerificationResult
{
    /// <summary>Gets or sets a value indicating whether the probe reached the instance.</summary>
    public bool Reachable { get; set; }

    /// <summary>Gets or sets the port that was checked.</summary>
    public int CheckedPort { get; set; }

    /// <summary>Gets or sets the domain that was checked, when one was supplied.</summary>
    public string CheckedDomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the ExternalIP that was checked.</summary>
    public string? CheckedIp { get; set; }

    /// <summary>Gets or sets the error message reported by the server-side connectivity probe when unreachable.</summary>
    public string? Error { get; set; }

    /// <summary>Gets or sets whether the returned challenge body matched a supplied domain-manager challenge.</summary>
    public bool? ChallengeVerified { get; set; }
}
