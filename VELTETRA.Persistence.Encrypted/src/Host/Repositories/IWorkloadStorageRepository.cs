using VELTETRA.Persistence.Encrypted.Host.Entities;

namespace VELTETRA.Persistence.Encrypted.Host.Repositories;

/// <summary>
/// 工作负载存储仓储接口（当前值 + 日志）
/// </summary>
public interface IWorkloadStorageRepository
{
    // ============= 当前值（表值）=============

    /// <summary>获取指定 (instance, ns, key)</summary>
    Task<WorkloadStorageEntity?> GetAsync(string workloadInstanceId, string ns, string key);

    /// <summary>插入或更新</summary>
    Task UpsertAsync(WorkloadStorageEntity entity);

    /// <summary>删除指定 (instance, ns, key)，返回是否有删除</summary>
    Task<bool> DeleteAsync(string workloadInstanceId, string ns, string key);

    /// <summary>按 (instance, ns) 列出</summary>
    Task<List<WorkloadStorageEntity>> ListAsync(string workloadInstanceId, string ns);

    // ============= 日志 =============

    /// <summary>追加一条日志，返回新纪录 Id</summary>
    Task<long> AppendAsync(WorkloadStorageLogEntity entry);

    /// <summary>范围查询，fromId/toId 为游标，limit 控制单次返回上限</summary>
    Task<List<WorkloadStorageLogEntity>> RangeAsync(
        string workloadInstanceId, string ns, string key,
        long? fromId = null, long? toId = null, int? limit = null);

    /// <summary>清空某 workload 实例的全部当前值</summary>
    Task<int> DeleteAllForInstanceAsync(string workloadInstanceId);

    /// <summary>清空某 workload 实例 + ns 的全部当前值</summary>
    Task<int> DeleteNamespaceAsync(string workloadInstanceId, string ns);

    /// <summary>清空某 (instance, ns, key) 的全部日志</summary>
    Task<int> DeleteLogKeyAsync(string workloadInstanceId, string ns, string key);
}
