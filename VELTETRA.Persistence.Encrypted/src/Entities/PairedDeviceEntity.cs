/*
 * sqlite-net row for one paired device, keyed by a DeviceId the caller supplies; Status starts as
 * "active", and the WireGuard key, the inner IP and the last-seen time may stay null.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Entities;

/// <summary>
/// 已配对设备记录（加密 SQLite）
/// </summary>
public class PairedDeviceEntity
{
    [PrimaryKey]
    [NotNull]
    public string DeviceId { get; set; } = string.Empty;

    [NotNull]
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>"active" 为有效配对</summary>
    [NotNull]
    public string Status { get; set; } = "active";

    /// <summary>WireGuard 公钥</summary>
    public string? WgPublicKey { get; set; }

    /// <summary>WireGuard 内网 IP</summary>
    public string? WgInnerIp { get; set; }

    public DateTime? LastSeenAt { get; set; }
}
