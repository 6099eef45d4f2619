using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// 密钥存储仓储接口
/// </summary>
public interface ISecretRepository
{
    /// <summary>根据键获取密钥</summary>
    Task<SecretEntity?> GetByKeyAsync(string key);

    /// <summary>根据类别获取密钥列表</summary>
    Task<List<SecretEntity>> GetByCategoryAsync(string category);

    /// <summary>保存密钥（插入或更新）</summary>
    Task SaveSecretAsync(string key, string encryptedValue, string? category = null, string? description = null);

    /// <summary>删除密钥</summary>
    Task<bool> DeleteByKeyAsync(string key);
}
