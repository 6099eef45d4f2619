/*
 * Stores workload instance rows in a separate encrypted host database that is opened lazily. Every
 * public method first calls EnsureUnlockedAsync. On first use it reads the "local" host row from
 * the config database, creates and saves a random key there if the row has none, and then
 * initializes the host connection with that key at a path beside the config database. After that,
 * reads and writes go straight through sqlite-net calls keyed on InstanceId.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Entities;
using VELTETRA.Persistence.Encrypted.Host.Entities;
using VELTETRA.Persistence.Encrypted.Repositories;

namespace VELTETRA.Persistence.Encrypted.Host.Repositories;

/// <summary>
/// Repository for workload instances in the encrypted local host database.
/// The host database is opened on first use with the key kept in the config
/// database's "local" WorkloadHosts row (HostDbKeyHex), created at random the first time.
/// </summary>
public class WorkloadInstanceRepository : EncryptedRepositoryBase<WorkloadInstanceEntity>, IWorkloadInstanceRepository
{
    private const string LocalHostId = "local";
    /// <summary>
    /// Static, so all repository objects share one gate, and only one of them can run the
    /// first-time unlock at a time.
    /// </summary>
    private static readonly SemaphoreSlim UnlockLock = new(1, 1);

    private readonly EncryptedDatabaseConnectionManager _configDb;
    private readonly IWorkloadHostRepository _hostRepository;

    public WorkloadInstanceRepository(
        EncryptedDatabaseConnectionManager hostDb,
        EncryptedDatabaseConnectionManager configDb,
        IWorkloadHostRepository hostRepository,
        ILogger<WorkloadInstanceRepository> logger)
        : base(hostDb, logger)
    {
        _configDb = configDb;
        _hostRepository = hostRepository;
    }

    public async Task<WorkloadInstanceEntity?> GetByInstanceIdAsync(string instanceId)
    {
        // Must run before any use of the connection manager, because the host database is not
        // opened until it does.
        await EnsureUnlockedAsync();
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.FindAsync<WorkloadInstanceEntity>(instanceId);
    }

    public override async Task<List<WorkloadInstanceEntity>> GetAllAsync()
    {
        await EnsureUnlockedAsync();
        return await base.GetAllAsync();
    }

    public async Task<List<WorkloadInstanceEntity>> ListByHostIdAsync(string hostId)
    {
        await EnsureUnlockedAsync();
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.Table<WorkloadInstanceEntity>()
            .Where(i => i.HostId == hostId)
            .ToListAsync();
    }

    public async Task UpsertAsync(WorkloadInstanceEntity entity)
    {
        await EnsureUnlockedAsync();
        var connection = _connectionManager.CreateAsyncConnection();
        await connection.InsertOrReplaceAsync(entity);
        _logger.LogDebug("Workload instance upserted: instanceId={InstanceId} state={State}", entity.InstanceId, entity.State);
    }

    public async Task<bool> DeleteByInstanceIdAsync(string instanceId)
    {
        await EnsureUnlockedAsync();
        var connection = _connectionManager.CreateAsyncConnection();
        // True when a row with that id was removed, false when none existed.
        return await connection.DeleteAsync<WorkloadInstanceEntity>(instanceId) > 0;
    }

    private async Task EnsureUnlockedAsync()
    {
        // Fast path without the lock once the database is open; the check is repeated inside the
        // lock because another caller may have finished the unlock in the meantime.
        if (_connectionManager.IsInitialized) return;
        await UnlockLock.WaitAsync();
        try
        {
            if (_connectionManager.IsInitialized) return;
            // A missing "local" row is created only in memory, and it is saved only when a key is
            // generated for it.
            var host = await _hostRepository.GetByIdAsync(LocalHostId) ?? new WorkloadHostEntity { HostId = LocalHostId };
            if (string.IsNullOrEmpty(host.HostDbKeyHex))
            {
                // 32 random bytes become 64 hex characters; the key is saved before the database
                // is opened, so later initializations read the same key.
                host.HostDbKeyHex = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                await _hostRepository.UpsertAsync(host);
            }
            // Beside the config database: ~/.veltetra/hosts/local/host.db by default
            _connectionManager.Initialize(host.HostDbKeyHex,
                Path.Combine(Path.GetDirectoryName(_configDb.DatabasePath)!, "hosts", LocalHostId, "host.db"));
        }
        finally
        {
            UnlockLock.Release();
        }
    }
}
