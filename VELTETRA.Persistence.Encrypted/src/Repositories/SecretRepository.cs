/*
 * Stores and reads secret rows keyed by a string Key, with filtering by category and an upsert
 * that sets timestamps. The stored value is whatever encryptedValue the caller passes, and this
 * class does not transform it.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

public class SecretRepository : EncryptedRepositoryBase<SecretEntity>, ISecretRepository
{
    public SecretRepository(
        EncryptedDatabaseConnectionManager connectionManager,
        ILogger<SecretRepository> logger)
        : base(connectionManager, logger)
    {
    }

    /// <summary>
    /// Returns the first row with that Key, or null.
    /// </summary>
    public async Task<SecretEntity?> GetByKeyAsync(string key)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        var secrets = await connection.Table<SecretEntity>()
            .Where(s => s.Key == key)
            .ToListAsync();
        return secrets.FirstOrDefault();
    }

    public async Task<List<SecretEntity>> GetByCategoryAsync(string category)
    {
        var connection = _connectionManager.CreateAsyncConnection();
        return await connection.Table<SecretEntity>()
            .Where(s => s.Category == category)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts a row when none has the key, and otherwise updates that row in place. Both branches
    /// stamp UpdatedAt with the current UTC time.
    /// </summary>
    public async Task SaveSecretAsync(string key, string encryptedValue,
        string? category = null, string? description = null)
    {
        var existing = await GetByKeyAsync(key);
        if (existing == null)
        {
            var secret = new SecretEntity
            {
                Key = key,
                EncryptedValue = encryptedValue,
                Category = category,
                Description = description,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            await InsertAsync(secret);
            _logger.LogDebug("Secret '{Key}' created (category={Category})", key, category);
        }
        else
        {
            existing.EncryptedValue = encryptedValue;
            // Null arguments keep the stored values, so a secret with category "db" that is saved
            // again with category null stays "db". These fields cannot be cleared through this
            // method.
            existing.Category = category ?? existing.Category;
            existing.Description = description ?? existing.Description;
            existing.UpdatedAt = DateTime.UtcNow;
            await UpdateAsync(existing);
            _logger.LogDebug("Secret '{Key}' updated", key);
        }
    }

    /// <summary>
    /// Returns false without writing when the key is unknown.
    /// </summary>
    public async Task<bool> DeleteByKeyAsync(string key)
    {
        var secret = await GetByKeyAsync(key);
        if (secret == null) return false;
        await DeleteAsync(secret);
        _logger.LogDebug("Secret '{Key}' deleted", key);
        return true;
    }
}
