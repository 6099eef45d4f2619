/*
 * sqlite-net row for one workload instance on a host: its state name, process, port, JSON config
 * and progress, its error, and whether it should be running.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Host.Entities;

/// <summary>
/// Workload 实例记录（host DB）
/// </summary>
public class WorkloadInstanceEntity
{
    /// <summary>
    /// Primary key supplied by the caller; an InsertOrReplace with the same id overwrites the whole
    /// row.
    /// </summary>
    [PrimaryKey]
    [NotNull]
    public string InstanceId { get; set; } = string.Empty;

    [NotNull]
    public string WorkloadId { get; set; } = string.Empty;

    /// <summary>
    /// Indexed so that all instances on one host can be looked up.
    /// </summary>
    [Indexed]
    [NotNull]
    public string HostId { get; set; } = string.Empty;

    /// <summary>WorkloadLifecycleState 名称</summary>
    [NotNull]
    public string State { get; set; } = string.Empty;

    public string? StatusMessage { get; set; }

    public int? ProcessId { get; set; }

    public int? Port { get; set; }

    public string? ConfigJson { get; set; }

    public string? InstallProgressJson { get; set; }

    public string? Error { get; set; }

    public bool ShouldBeRunning { get; set; }

    public string? CapabilityId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
