namespace VELTETRA.Core.DTOs;

/// <summary>
/// Response describing the device's capabilities and configuration
/// </summary>
public class DeviceCapabilitiesResponseDTO
{
    /// <summary>
    /// Network capabilities available on the device
    /// </summary>
    public required NetworkCapabilitiesDTO Network { get; set; }

    /// <summary>
    /// User management configuration for the device
    /// </summary>
    public required UserConfigurationDTO UserConfiguration { get; set; }

    /// <summary>
    /// Domain name access configuration for the device
    /// </summary>
    public required DomainNameDTO DomainName { get; set; }
}

/// <summary>
/// Network capabilities available on the device
/// </summary>
public class NetworkCapabilitiesDTO
{
    /// <summary>
    /// Whether Wi-Fi networking is available
    /// </summary>
    public bool Wifi { get; set; }

    /// <summary>
    /// Whether Ethernet networking is available
    /// </summary>
    public bool Ethernet { get; set; }
}

/// <summary>
/// User management configuration for the device
/// </summary>
public class UserConfigurationDTO
{
    /// <summary>
    /// Whether multi-user mode is enabled on the device
    /// </summary>
    public bool MultiUserMode { get; set; }
}

/// <summary>
/// Domain name access configuration
/// </summary>
public class DomainNameDTO
{
    /// <summary>
    /// Whether a domain name is bundled with this device
    /// </summary>
    public bool DomainNameBundled { get; set; }
}
