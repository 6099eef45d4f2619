namespace VELTETRA.DomainManager.Client.DTOs;

/// <summary>
/// Result of automatically generating a subdomain for an instance.
/// </summary>
public class GeneratedSubdomainResult
{
    /// <summary>
    /// Gets or sets whether the service was able to generate and reserve a subdomain.
    /// </summary>
    public bool IsAvailable { get; set; }

    /// <summary>
    /// Gets or sets the auto-generated subdomain label.
    /// Meaningful only when <see cref="IsAvailable"/> is <c>true</c>.
    /// </summary>
    public string Subdomain { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the fully qualified domain name.
    /// Meaningful only when <see cref="IsAvailable"/> is <c>true</c>.
    /// </summary>
    public string FullDomain { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets which strategy was used to generate the subdomain.
    /// Meaningful only when <see cref="IsAvailable"/> is <c>true</c>.
    /// </summary>
    public string Strategy { get; set; } = string.Empty;
}
