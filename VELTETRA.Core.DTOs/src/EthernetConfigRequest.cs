namespace VELTETRA.Core.DTOs;

/// <summary>
/// Request payload for configuring the device Ethernet interface
/// </summary>
public class EthernetConfigRequest
{
    /// <summary>
    /// Static IPv4 address to assign to the Ethernet interface
    /// </summary>
    public required string IpAddress { get; set; }

    /// <summary>
    /// Network mask for the Ethernet interface
    /// </summary>
    public required string NetworkMask { get; set; }

    /// <summary>
    /// Default gateway used by the Ethernet interface
    /// </summary>
    public required string DefaultGateway { get; set; }

    /// <summary>
    /// Optional DNS server for the Ethernet interface
    /// </summary>
    public string? DnsServer { get; set; }
}
