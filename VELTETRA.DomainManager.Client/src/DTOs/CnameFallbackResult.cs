namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of upserting a CNAME fallback DNS record.
/// </summary>
public class CnameFallbackResult
{
    /// <summary>Gets or sets whether the remote service accepted and applied the CNAME record.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets the subdomain label for which the fallback was created.</summary>
    public string Subdomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the fully qualified domain name created for the fallback.</summary>
    public string FullDomain { get; set; } = string.Empty;

    /// <summary>Gets or sets the DNS record type, typically <c>"CNAME"</c>.</summary>
    public string RecordType { get; set; } = string.Empty;

    /// <summary>Gets or sets the DNS target for the fallback record.</summary>
    public string Target { get; set; } = string.Empty;
}
