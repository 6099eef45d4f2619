/*
 * Treats the config table as holding one VELTETRAConfigEntity. Reads return the first row of a
 * full table load, and saving either inserts that row or overwrites it, depending on whether any
 * row exists.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// Repository for VELTETRA configuration entities in the encrypted database.
/// </summary>
public class VELTETRAConfigRepository : EncryptedRepositoryBase<VELTETRAConfigEntity>, ISKBXConfigRepository
{
    public VELTETRAConfigRepository(
        EncryptedDatabaseConnectionManager connectionManager,
        ILogger<VELTETRAConfigRepository> logger)
        : base(connectionManager, logger)
    {
    }

    public async Task<VELTETRAConfigEntity?> GetConfigAsync()
    {
        var all = await GetAllAsync();
        return all.FirstOrDefault();
    }

    public async Task SaveConfigAsync(VELTETRAConfigEntity config)
    {
        if (config == null)
            throw new ArgumentNullException(nameof(config));

        var existing = await GetConfigAsync();

        if (existing == null)
        {
            // A new row gets the same creation and update time, taken from the UTC clock.
            config.CreatedAt = DateTime.UtcNow;
            config.UpdatedAt = DateTime.UtcNow;
            await InsertAsync(config);
            _logger.LogInformation("VELTETRA configuration created in encrypted database");
        }
        else
        {
            // Copies the stored primary key and creation time onto the caller's object, so
            // UpdateAsync, which matches by primary key, overwrites the existing row and keeps its
            // CreatedAt. The passed config object is changed as a side effect.
            config.Id = existing.Id;
            config.CreatedAt = existing.CreatedAt;
            config.UpdatedAt = DateTime.UtcNow;
            await UpdateAsync(config);
            _logger.LogInformation("VELTETRA configuration updated in encrypted database");
        }
    }

    public async Task<bool> ConfigExistsAsync()
    {
        return await GetConfigAsync() != null;
    }

    /// <summary>
    /// Does nothing when no config row exists.
    /// </summary>
    public async Task DeleteConfigAsync()
    {
        var existing = await GetConfigAsync();
        if (existing != null)
        {
            await DeleteAsync(existing);
            _logger.LogWarning("VELTETRA configuration deleted from encrypted database");
        }
    }
}
