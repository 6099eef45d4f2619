namespace VELTETRA.Core.DTOs;

/// <summary>
/// Response containing device identity and network-derived connection info
/// </summary>
public class DeviceInfoResponseDTO
{
    /// <summary>
    /// Device display name
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Server/firmware version string
    /// </summary>
    public required string Version { get; set; }

    /// <summary>
    /// Unique instance identifier
    /// </summary>
    public required string InstanceId { get; set; }

    /// <summary>
    /// HTTP listening port, if HTTP is active
    /// </summary>
    public int? HttpPort { get; set; }

    /// <summary>
    /// LAN IPv4 address of the device, or null if none is available
    /// </summary>
    public string? LanIp { get; set; }
}
