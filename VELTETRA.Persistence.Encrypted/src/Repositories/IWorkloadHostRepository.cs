/*
 * Contract for WorkloadHostEntity rows: fetch by id, list all, upsert, delete, and refresh the
 * last-seen time.
 */
using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// Workload host 注册仓储接口
/// </summary>
public interface IWorkloadHostRepository
{
    Task<WorkloadHostEntity?> GetByIdAsync(string hostId);
    Task<List<WorkloadHostEntity>> ListAllAsync();
    Task UpsertAsync(WorkloadHostEntity entity);
    Task<bool> DeleteByIdAsync(string hostId);
    Task TouchLastSeenAsync(string hostId);
}
