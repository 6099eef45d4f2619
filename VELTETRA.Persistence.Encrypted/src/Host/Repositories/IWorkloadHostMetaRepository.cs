using VELTETRA.Persistence.Encrypted.Host.Entities;

namespace VELTETRA.Persistence.Encrypted.Host.Repositories;

/// <summary>
/// Host 元数据仓储接口
/// </summary>
public interface IWorkloadHostMetaRepository
{
    /// <summary>获取指定 host 元数据</summary>
    Task<WorkloadHostMetaEntity?> GetByHostIdAsync(string hostId);
    /// <summary>插入或更新 host 元数据</summary>
    Task UpsertAsync(WorkloadHostMetaEntity entity);
    /// <summary>刷新 LastSeenAt</summary>
    Task TouchLastSeenAsync(string hostId);
}
