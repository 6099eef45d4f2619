namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of removing an ACME DNS-01 challenge TXT record.
/// </summary>
public class AcmeChallengeCleanupResult
{
    /// <summary>Gets or sets whether the remote server accepted and stored the cleanup.</summary>
    public bool Success { get; set; }
}
