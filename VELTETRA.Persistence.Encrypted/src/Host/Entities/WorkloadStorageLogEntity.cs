/*
 * sqlite-net row that records a value for an instance, namespace and key, with an auto-incremented
 * long Id.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Host.Entities;

/// <summary>
/// 工作负载存储日志，Id 作为游标
/// </summary>
public class WorkloadStorageLogEntity
{
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }

    /// <summary>
    /// Uses the same three columns as the storage table but in a non-unique index, so one key may
    /// have many rows.
    /// </summary>
    [Indexed(Name = "IX_WorkloadStorageLog", Order = 1)]
    [NotNull]
    public string WorkloadInstanceId { get; set; } = string.Empty;

    [Indexed(Name = "IX_WorkloadStorageLog", Order = 2)]
    [NotNull]
    public string Ns { get; set; } = string.Empty;

    [Indexed(Name = "IX_WorkloadStorageLog", Order = 3)]
    [NotNull]
    public string Key { get; set; } = string.Empty;

    public string? Value { get; set; }
}
