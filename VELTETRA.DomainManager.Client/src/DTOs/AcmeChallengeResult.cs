namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of creating an ACME DNS-01 challenge TXT record.
/// </summary>
public class AcmeChallengeResult
{
    /// <summary>Gets or sets whether the remote server accepted and stored the challenge.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets the FQDN where the challenge TXT record was created.</summary>
    public string FullRecordName { get; set; } = string.Empty;
}
