/*
 * Contract for storing and looking up workload credentials by workload instance id.
 */
using VELTETRA.Persistence.Encrypted.Host.Entities;

namespace VELTETRA.Persistence.Encrypted.Host.Repositories;

/// <summary>
/// 工作负载（extension workload）凭证仓储接口
/// </summary>
public interface IWorkloadCredentialRepository
{
    Task<WorkloadCredentialEntity?> GetByInstanceIdAsync(string workloadInstanceId);
    /// <summary>
    /// Single write path for both inserting and updating a credential.
    /// </summary>
    Task UpsertAsync(WorkloadCredentialEntity entity);
    Task<bool> DeleteByInstanceIdAsync(string workloadInstanceId);
    /// <summary>刷新 LastSeenAt</summary>
    Task TouchLastSeenAsync(string workloadInstanceId);
}
