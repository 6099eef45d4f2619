/*
 * sqlite-net row that holds the current value of one key in a namespace of a workload instance.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Host.Entities;

/// <summary>
/// 工作负载存储当前值，唯一于 (WorkloadInstanceId, Ns, Key)
/// </summary>
public class WorkloadStorageEntity
{
    [PrimaryKey, AutoIncrement]
    public long Id { get; set; }

    /// <summary>
    /// The three columns share one named unique index in this order, so at most one row exists for
    /// each (instance, Ns, Key).
    /// </summary>
    [Indexed(Name = "UX_WorkloadStorage", Order = 1, Unique = true)]
    [NotNull]
    public string WorkloadInstanceId { get; set; } = string.Empty;

    [Indexed(Name = "UX_WorkloadStorage", Order = 2, Unique = true)]
    [NotNull]
    public string Ns { get; set; } = string.Empty;

    [Indexed(Name = "UX_WorkloadStorage", Order = 3, Unique = true)]
    [NotNull]
    public string Key { get; set; } = string.Empty;

    public string? Value { get; set; }
}
