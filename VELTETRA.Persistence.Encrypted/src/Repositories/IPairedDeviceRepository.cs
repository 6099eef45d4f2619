/*
 * Contract for paired device records: lookup by device id, listing all or active devices, insert,
 * update and delete, plus targeted updates of WG info and last-seen time.
 */
using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// 已配对设备仓储接口
/// </summary>
public interface IPairedDeviceRepository
{
    Task<PairedDeviceEntity?> GetByDeviceIdAsync(string deviceId);
    Task<List<PairedDeviceEntity>> GetAllAsync();
    Task<List<PairedDeviceEntity>> GetActiveAsync();
    /// <summary>
    /// Insert and update are separate here, unlike the upsert used by the host repositories.
    /// </summary>
    Task InsertAsync(PairedDeviceEntity entity);
    Task UpdateAsync(PairedDeviceEntity entity);
    Task<bool> DeleteByDeviceIdAsync(string deviceId);
    /// <summary>记录 WG 公钥与内网 IP</summary>
    Task UpdateWgInfoAsync(string deviceId, string wgPublicKey, string wgInnerIp);
    Task UpdateLastSeenAsync(string deviceId, DateTime lastSeenUtc);
}
