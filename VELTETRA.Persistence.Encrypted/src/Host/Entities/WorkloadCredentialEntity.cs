/*
 * sqlite-net row keyed by a workload instance id the caller supplies, with an optional last-seen
 * time.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Host.Entities;

/// <summary>
/// 工作负载（extension workload）凭证记录
/// </summary>
public class WorkloadCredentialEntity
{
    [PrimaryKey]
    [NotNull]
    public string WorkloadInstanceId { get; set; } = string.Empty;

    public DateTime? LastSeenAt { get; set; }
}
