/*
 * Contract for reading, listing, upserting and deleting workload instance records.
 */
using VELTETRA.Persistence.Encrypted.Host.Entities;

namespace VELTETRA.Persistence.Encrypted.Host.Repositories;

/// <summary>
/// Workload 实例仓储接口
/// </summary>
public interface IWorkloadInstanceRepository
{
    Task<WorkloadInstanceEntity?> GetByInstanceIdAsync(string instanceId);
    Task<List<WorkloadInstanceEntity>> GetAllAsync();
    /// <summary>
    /// Returns only the instances whose host id matches.
    /// </summary>
    Task<List<WorkloadInstanceEntity>> ListByHostIdAsync(string hostId);
    Task UpsertAsync(WorkloadInstanceEntity entity);
    Task<bool> DeleteByInstanceIdAsync(string instanceId);
}
