using VELTETRA.Persistence.Encrypted.Host.Entities;
using SQLite;

namespace VELTETRA.Persistence.Encrypted.Host.Schemas;

/// <summary>
/// Table-creation schema for the host DB. Tables are created from their entity mappings.
/// </summary>
public static class HostDbSchema
{
    /// <summary>
    /// CreateTable only creates tables that are missing and adds new mapped columns, so rerunning
    /// it keeps existing rows.
    /// </summary>
    public static void CreateTables(SQLiteConnection connection)
    {
        connection.CreateTable<WorkloadInstanceEntity>(CreateFlags.None);
        connection.CreateTable<WorkloadStorageEntity>(CreateFlags.None);
        connection.CreateTable<WorkloadStorageLogEntity>(CreateFlags.None);
        connection.CreateTable<WorkloadCredentialEntity>(CreateFlags.None);
        connection.CreateTable<WorkloadHostMetaEntity>(CreateFlags.None);
    }
}
