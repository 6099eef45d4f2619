/*
 * sqlite-net account row with an auto-incremented Id and a unique Username; CreatedAt defaults to
 * UTC now when the object is constructed.
 */
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Entities;

/// <summary>
/// 用户账户记录（加密 SQLite）
/// </summary>
public class UserAccountEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }

    [Unique]
    [NotNull]
    public string Username { get; set; } = string.Empty;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
