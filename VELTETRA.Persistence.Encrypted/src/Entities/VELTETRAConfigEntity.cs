/*
 * sqlite-net row that holds provisioning, network, IP and instance settings as flat columns, with
 * an auto-incremented Id.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Entities;

/// <summary>
/// VELTETRA 配置（单行，加密 SQLite）；列与 VELTETRA.Common.VELTETRAConfig 对应
/// </summary>
public class VELTETRAConfigEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    // VELTETRA provisioning
    public bool DbProvisioned { get; set; }

    // Network configuration
    public bool UseWifi { get; set; }
    public string? ConnectionType { get; set; }
    public string? SSID { get; set; }
    public string? BSSID { get; set; }

    // IP configuration
    public string? IPAddress { get; set; }
    public string? NetworkMask { get; set; }
    public string? DefaultGateway { get; set; }
    public string? DNSServer { get; set; }
    public bool DHCPEnabled { get; set; }

    // Instance configuration
    public bool MultiUserMode { get; set; }
    /// <summary>
    /// A fresh GUID string each time an object is constructed.
    /// </summary>
    public string InstanceId { get; set; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Defaults to true, while the other access flags default to false.
    /// </summary>
    public bool AccessLocalNetwork { get; set; } = true;
    public bool AccessExternalApp { get; set; }
    public bool AccessExternalWeb { get; set; }
    public string? DomainName { get; set; }
    public bool DomainRegistered { get; set; }
    public string? ExternalIP { get; set; }
    /// <summary>
    /// Nullable, so "no external port" is stored as null rather than 0.
    /// </summary>
    public int? ExternalPort { get; set; }
    public bool UPnPEnabled { get; set; }
    public string? AccessibilityMethod { get; set; }
    public string? RegistrationId { get; set; }

    /// <summary>
    /// Both timestamps are set to UTC now at construction; nothing in this class refreshes
    /// UpdatedAt when a value changes.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
