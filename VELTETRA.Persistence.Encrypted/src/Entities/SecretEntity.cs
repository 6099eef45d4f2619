/*
 * sqlite-net key-value row whose Key column is unique, so a plain insert of a key that already
 * exists fails; Category is indexed, and both timestamps default to UTC now when the object is
 * constructed.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Entities;

/// <summary>
/// 密钥记录（键值，加密 SQLite）
/// </summary>
public class SecretEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique]
    [NotNull]
    public string Key { get; set; } = string.Empty;

    [NotNull]
    public string EncryptedValue { get; set; } = string.Empty;

    [Indexed]
    public string? Category { get; set; }

    public string? Description { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
