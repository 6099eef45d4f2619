/*
 * Looks up, lists and changes paired-device rows by their DeviceId string rather than the integer
 * key, building on the base repository's connection-per-call CRUD. The delete and update helpers
 * first read the row through GetByDeviceIdAsync and then write it back. A missing device is
 * reported as false, as an exception or as a logged skip, depending on the method.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// Repository for PairedDevice entities in the encrypted local database.
/// </summary>
public class PairedDeviceRepository : EncryptedRepositoryBase<PairedDeviceEntity>, IPairedDeviceRepository
{
    public PairedDeviceRepository(
        EncryptedDatabaseConnectionManager connectionManager,
        ILogger<PairedDeviceRepository> logger)
        : base(connectionManager, logger)
    {
    }

    /// <summary>
    /// Returns the first row whose DeviceId matches, or null when none does.
    /// </summary>
    public async Task<PairedDeviceEntity?> GetByDeviceIdAsync(string deviceId)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        var devices = await connection.Table<PairedDeviceEntity>()
            .Where(d => d.DeviceId == deviceId)
            .ToListAsync();
        return devices.FirstOrDefault();
    }

    public async Task<List<PairedDeviceEntity>> GetAllAsync()
    {
        return await base.GetAllAsync();
    }

    /// <summary>
    /// Returns only rows whose Status is exactly "active"; sqlite-net turns the Where into SQL, so
    /// the filter runs in the database.
    /// </summary>
    public async Task<List<PairedDeviceEntity>> GetActiveAsync()
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.Table<PairedDeviceEntity>()
            .Where(d => d.Status == "active")
            .ToListAsync();
    }

    /// <summary>
    /// Discards the base row count and logs only after the write has completed.
    /// </summary>
    public async Task InsertAsync(PairedDeviceEntity entity)
    {
        await base.InsertAsync(entity);
        _logger.LogInformation("Paired device inserted: deviceId={DeviceId} name={Name} status={Status}",
            entity.DeviceId, entity.DeviceName, entity.Status);
    }

    public async Task UpdateAsync(PairedDeviceEntity entity)
    {
        await base.UpdateAsync(entity);
        _logger.LogDebug("Paired device updated: deviceId={DeviceId} status={Status}",
            entity.DeviceId, entity.Status);
    }

    public async Task<bool> DeleteByDeviceIdAsync(string deviceId)
    {
        var existing = await GetByDeviceIdAsync(deviceId);
        if (existing == null) return false;
        await DeleteAsync(existing);
        _logger.LogInformation("Paired device deleted: deviceId={DeviceId} name={Name}",
            existing.DeviceId, existing.DeviceName);
        return true;
    }

    /// <summary>
    /// Unlike UpdateLastSeenAsync, an unknown device throws InvalidOperationException here. It
    /// calls base.UpdateAsync directly, so this class's debug log for updates is not written.
    /// </summary>
    public async Task UpdateWgInfoAsync(string deviceId, string wgPublicKey, string wgInnerIp)
    {
        var existing = await GetByDeviceIdAsync(deviceId)
            ?? throw new InvalidOperationException($"Paired device {deviceId} not found — cannot record WG info");
        existing.WgPublicKey = wgPublicKey;
        existing.WgInnerIp = wgInnerIp;
        await base.UpdateAsync(existing);
        _logger.LogInformation(
            "Paired device WG info recorded: deviceId={DeviceId} innerIp={InnerIp}",
            deviceId, wgInnerIp);
    }

    /// <summary>
    /// An unknown device is only logged as a warning, and the method returns without writing.
    /// </summary>
    public async Task UpdateLastSeenAsync(string deviceId, DateTime lastSeenUtc)
    {
        var existing = await GetByDeviceIdAsync(deviceId);
        if (existing == null)
        {
            _logger.LogWarning(
                "UpdateLastSeenAsync: device not found deviceId={DeviceId} — skipping", deviceId);
            return;
        }
        existing.LastSeenAt = lastSeenUtc;
        await base.UpdateAsync(existing);
    }
}
