/*
 * Reads and writes workload host rows in the encrypted config database; each method takes a
 * connection from the shared manager and uses sqlite-net lookups by primary key.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// Repository for workload host entities in the encrypted config database.
/// </summary>
public class WorkloadHostRepository : EncryptedRepositoryBase<WorkloadHostEntity>, IWorkloadHostRepository
{
    public WorkloadHostRepository(
        EncryptedDatabaseConnectionManager connectionManager,
        ILogger<WorkloadHostRepository> logger)
        : base(connectionManager, logger)
    {
    }

    public async Task<WorkloadHostEntity?> GetByIdAsync(string hostId)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        // Null when no row has that id.
        return await connection.FindAsync<WorkloadHostEntity>(hostId);
    }

    public async Task<List<WorkloadHostEntity>> ListAllAsync()
    {
        // Gives the same result as the base GetAllAsync.
        return await GetAllAsync();
    }

    public async Task UpsertAsync(WorkloadHostEntity entity)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        await connection.InsertOrReplaceAsync(entity);
        _logger.LogDebug("Workload host upserted: hostId={HostId} type={HostType}", entity.HostId, entity.HostType);
    }

    public async Task<bool> DeleteByIdAsync(string hostId)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        // Reports success, and logs, only when a row was actually removed.
        var deleted = await connection.DeleteAsync<WorkloadHostEntity>(hostId) > 0;
        if (deleted)
            _logger.LogInformation("Workload host deleted: hostId={HostId}", hostId);
        return deleted;
    }

    public async Task TouchLastSeenAsync(string hostId)
    {
        // Read-modify-write: for a missing host it only logs a warning, and no row is created.
        var existing = await GetByIdAsync(hostId);
        if (existing == null)
        {
            _logger.LogWarning("TouchLastSeenAsync: host not found hostId={HostId} — skipping", hostId);
            return;
        }
        existing.LastSeenAt = DateTime.UtcNow;
        await UpdateAsync(existing);
    }
}
