using VELTETRA.Persistence.Encrypted.Entities;
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Schemas;

/// <summary>
/// Table-creation schema for the encrypted config DB. Tables are created from their
/// entity mappings, including any [Indexed]/[Unique] attributes.
/// </summary>
public static class ConfigDbSchema
{
    /// <summary>
    /// Creates missing tables along with the indexes declared by [Indexed] and [Unique] attributes.
    /// Existing tables keep their rows.
    /// </summary>
    public static void CreateTables(SQLiteConnection connection)
    {
        connection.CreateTable<VELTETRAConfigEntity>(CreateFlags.None);
        connection.CreateTable<UserAccountEntity>(CreateFlags.None);
        connection.CreateTable<SecretEntity>(CreateFlags.None);
        connection.CreateTable<WorkloadHostEntity>(CreateFlags.None);
        connection.CreateTable<PairedDeviceEntity>(CreateFlags.None);
    }
}
