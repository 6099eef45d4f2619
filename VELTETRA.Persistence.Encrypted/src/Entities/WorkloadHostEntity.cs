/*
 * Row of the WorkloadHosts table, keyed by HostId, holding a host's identity, key material and
 * approval, last-seen and revocation timestamps.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Entities;

/// <summary>
/// 本地承载主机记录（加密 SQLite）
/// </summary>
[Table("WorkloadHosts")]
public class WorkloadHostEntity
{
    [PrimaryKey]
    [NotNull]
    public string HostId { get; set; } = string.Empty;

    [NotNull]
    public string HostType { get; set; } = "local";

    /// <summary>identity 公钥指纹（hex 字符串）</summary>
    public string? IdentityHash { get; set; }

    /// <summary>
    /// Defaults to an empty JSON object rather than null, which satisfies the NotNull column.
    /// </summary>
    [NotNull]
    public string HostInfoJson { get; set; } = "{}";

    /// <summary>主机数据库密钥（hex）</summary>
    public string? HostDbKeyHex { get; set; }

    /// <summary>
    /// PEM 公钥
    /// </summary>
    public string? PublicKeyPem { get; set; }

    public string? ApprovedBy { get; set; }

    /// <summary>
    /// Defaults to the UTC time when the object is constructed.
    /// </summary>
    public DateTime ApprovedAt { get; set; } = DateTime.UtcNow;

    public DateTime? LastSeenAt { get; set; }

    public DateTime? RevokedAt { get; set; }
}
