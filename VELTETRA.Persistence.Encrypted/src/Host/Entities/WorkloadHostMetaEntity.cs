/*
 * sqlite-net row keyed by a host id the caller supplies, with an optional last-seen time.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Host.Entities;

/// <summary>
/// Host 元数据记录
/// </summary>
public class WorkloadHostMetaEntity
{
    [PrimaryKey]
    [NotNull]
    public string HostId { get; set; } = string.Empty;

    public DateTime? LastSeenAt { get; set; }
}
