using VELTETRA.Persistence.Encrypted.Entities;

namespace VELTETRA.Persistence.Encrypted.Repositories;

/// <summary>
/// VELTETRA 配置仓储接口
/// </summary>
public interface ISKBXConfigRepository
{
    /// <summary>获取配置</summary>
    Task<VELTETRAConfigEntity?> GetConfigAsync();

    /// <summary>保存配置（插入或更新）</summary>
    Task SaveConfigAsync(VELTETRAConfigEntity config);

    /// <summary>检查配置是否存在</summary>
    Task<bool> ConfigExistsAsync();

    /// <summary>删除配置</summary>
    Task DeleteConfigAsync();
}
